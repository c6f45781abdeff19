/*
 * Drives manual imports end to end, from a live PostgreSQL source to a MariaDB destination, the
 * way the screen does it through a BackgroundWorker. Each test calls Preparar for a fresh
 * catalogue and a connected Importaciones, then Volcado to register the source table and a dump of
 * all its fields. It then runs Importar one or more times and reads results back as text with
 * Filas. The program tests reuse these static helpers through a using static import, so their
 * signatures are shared with that file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using ImportadorBD.Logica;
using Xunit;
using Fachada = ImportadorBD.Logica.ConexionServidor;

namespace ImportadorBD.Tests
{
    /// <summary>Importación manual como la lanza la pantalla (BackgroundWorker): origen PostgreSQL
    /// (esquema i6_src de `origen`), destino MariaDB (esquema i6_dest).</summary>
    public class ImportacionesTests
    {
        internal const string Tabla = "i6_clientes";

        /// <summary>Catálogo nuevo, origen con 4 clientes, su conexión e Importaciones conectada.</summary>
        internal static (Fachada f, Importaciones imp, int idCx) Preparar()
        {
            // The catalogue is created first, and the destination database is dropped so every
            // test starts with the dump target missing and the import has to create it.
            var cs = Entorno.CatalogoNuevo();
            Entorno.Sql("DROP DATABASE IF EXISTS i6_dest");
            // Four fixed rows. Row 4 holds the only Ourense, the latest fecha and a seven-digit
            // amount, and several assertions rely on these values.
            Entorno.SqlPg("DROP SCHEMA IF EXISTS i6_src CASCADE; CREATE SCHEMA i6_src; CREATE TABLE i6_src." + Tabla +
                " (id int PRIMARY KEY, nombre varchar(20), ciudad varchar(20), fecha timestamp, importe numeric(10,2)); INSERT INTO i6_src." + Tabla +
                " VALUES (1,'Ana','Lugo','2024-01-10 08:00',10.5),(2,'Blas','Vigo','2024-02-10 09:30',20),(3,'Carla','Lugo','2024-03-15 10:00',30.25),(4,'Dani','Ourense','2024-04-20 11:00',1234567.89)");
            var cx = Entorno.RegistrarOrigen(cs, "pg", "PostgreSQL", "PostgreSQL Unicode", "5432", "origen");
            var f = new Fachada();
            f.Conectar(Entorno.CadenaCentral);
            var imp = new Importaciones(f, cx.Id.Value);
            // Both connections must be open before any import runs, and the error text becomes the
            // assertion message.
            Assert.True(imp.ConectarDestino(), imp.UltimoErrorDestino);
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            return (f, imp, cx.Id.Value);
        }

        /// <summary>Descubre la tabla del origen y crea su volcado con todos los campos, como el editor.</summary>
        internal static int Volcado(Fachada f, Importaciones imp, int idCx, string destino, string condicion = null, bool borrado = false, string incCampo = null, string verificar = null)
        {
            // Registers the schema and table in the catalogue, then DescubrirCampos reads their
            // columns from the source so addAllCamposVolcado has fields to copy.
            ulong idEsq = f.addEsquema(idCx, "i6_src"), idTab = f.addTabla(idEsq, Tabla);
            var t = imp.getNewTabla();
            t.id_esquema = idEsq; t.nombre_esquema = "i6_src"; t.id_tabla = idTab; t.nombre_tabla = Tabla;
            Assert.True(imp.DescubrirCampos(new List<Importaciones.Tabla> { t }));
            // The incremental field is passed together with the table name, and the verification
            // target together with the key column id. Each pair is null when its option is not
            // used.
            Assert.True(f.addVolcado((int)idTab, "i6_dest", destino, condicion, borrado, false, incCampo, incCampo == null ? null : Tabla, verificar, verificar == null ? null : "id"));
            int idVol = f.getIdVolcadoPorTablaDestino((int)idTab, "i6_dest", destino);
            Assert.True(f.addAllCamposVolcado(idVol));
            return idVol;
        }

        /// <summary>Lanza el DoWork en un BackgroundWorker y espera a que acabe; con cancelar, la
        /// cancelación se pide al empezar, como el botón Cancelar.</summary>
        internal static RunWorkerCompletedEventArgs Correr(DoWorkEventHandler trabajo, object argumento, bool cancelar = false)
        {
            var w = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            RunWorkerCompletedEventArgs fin = null;
            var hecho = new ManualResetEventSlim();
            // Registered before the work handler, so CancellationPending is already true when
            // DoWork starts.
            if (cancelar) w.DoWork += (s, e) => w.CancelAsync();
            w.DoWork += trabajo;
            w.RunWorkerCompleted += (s, e) => { fin = e; hecho.Set(); };
            w.RunWorkerAsync(argumento);
            // Gives up after 60 seconds instead of hanging. An exception thrown inside DoWork
            // arrives as fin.Error and fails the test.
            Assert.True(hecho.Wait(60000));
            Assert.Null(fin.Error);
            return fin;
        }

        /// <summary>
        /// The DoWork argument is a list holding the dump id, the incremental field and that
        /// field's table. An empty field means a full copy, and the table is then empty too.
        /// </summary>
        internal static void Importar(Importaciones imp, int idVol, string incCampo = "")
            => Correr(imp.ImportacionManual_DoWork, new List<object> { idVol, incCampo, incCampo == "" ? "" : Tabla });

        /// <summary>Filas de una consulta en MariaDB como "a,b|c,d" (fechas yyyy-MM-dd HH:mm, decimales sin ceros a la derecha).</summary>
        internal static string Filas(string sql)
        {
            using var c = new MySqlConnector.MySqlConnection("server=127.0.0.1;port=" + Entorno.Puerto + ";uid=importador;password=importador;SslMode=none");
            c.Open();
            var t = new DataTable();
            t.Load(new MySqlConnector.MySqlCommand(sql, c).ExecuteReader());
            // Nulls print as empty text because Convert.ToString turns DBNull into an empty
            // string. G29 drops trailing decimal zeros, so 10.50 prints as 10.5.
            return string.Join("|", t.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm") : v is decimal m ? m.ToString("G29", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)))));
        }

        /// <summary>
        /// Reads the latest import row: state id, rows read from the source, rows written, and the
        /// first ten characters of the phase.
        /// </summary>
        const string Ultima = "SELECT id_estado, registros_origen, registros_escritos, LEFT(fase, 10) FROM importador.importaciones ORDER BY id_importacion DESC LIMIT 1";

        [Fact]
        public void CopiaCompletaCreaElDestinoQueFaltaYElMonitorLaMuestra()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "copia");
            // Progress is read only for imports after this id, so earlier runs in the same
            // catalogue don't leak into it.
            long baseline = f.getMaxIdImportacion();
            Importar(imp, idVol);
            Assert.Equal("1,Ana,Lugo,2024-01-10 08:00,10.5|2,Blas,Vigo,2024-02-10 09:30,20|3,Carla,Lugo,2024-03-15 10:00,30.25|4,Dani,Ourense,2024-04-20 11:00,1234567.89",
                Filas("SELECT * FROM i6_dest.copia ORDER BY id"));
            Assert.Equal("3,4,4,Completado", Filas(Ultima));
            DataRow p = f.getProgresoVolcadoManual(idVol, baseline).Rows[0];
            Assert.Equal("Correcto,4,4", string.Join(",", p["Estado"], p["Devueltos"], p["Procesados"]));
            Assert.StartsWith("Completado", p["Fase"].ToString());
            // Single() also checks that exactly one import is listed.
            DataRow v = f.getAllImportacionesView(10).Rows.Cast<DataRow>().Single();
            Assert.Equal("Correcto,4,4,True,Completa,i6_dest -> copia", string.Join(",", v["Estado"], v["R. devueltos"], v["R. procesados"], v["Manual"], v["Modo"], v["Tabla destino"]));
        }

        [Fact]
        public void BorradoPrevioRecargaLaTablaEntera()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "recarga", borrado: true);
            Importar(imp, idVol);
            // Adds an extra destination row and changes the source. With borrado, the second run
            // must drop row 9 and the deleted row 4 and bring in the renamed row 1.
            Entorno.Sql("INSERT INTO i6_dest.recarga (id, nombre) VALUES (9, 'sobra')");
            Entorno.SqlPg("DELETE FROM i6_src." + Tabla + " WHERE id = 4; UPDATE i6_src." + Tabla + " SET nombre = 'Ana Mª' WHERE id = 1");
            Importar(imp, idVol);
            Assert.Equal("1,Ana Mª|2,Blas|3,Carla", Filas("SELECT id, nombre FROM i6_dest.recarga ORDER BY id"));
            Assert.Equal("3,3,3,Completado", Filas(Ultima));

            // La condición de borrado sobre un campo que en el destino se llama de otra forma.
            int idLugo = Volcado(f, imp, idCx, "lugo", "ciudad = 'Lugo'", borrado: true);
            // Swaps the ciudad field for one written to a destination column named poblacion.
            int idCiudad = f.getAllCamposViewByIdVolcado(idLugo).Rows.Cast<DataRow>().Where(r => (string)r["Nombre campo"] == "ciudad").Select(r => Convert.ToInt32(r["Id"])).Single();
            Assert.True(f.deleteCampoVolcado(idLugo, idCiudad) && f.addCampoVolcado(idLugo, idCiudad, "poblacion"));
            Importar(imp, idLugo);
            // Row 8 matches the condition through poblacion and is wiped by the next run. Row 9
            // (Vigo) falls outside it and survives, which shows the delete condition is mapped to
            // the destination name.
            Entorno.Sql("INSERT INTO i6_dest.lugo (id, poblacion) VALUES (8, 'Lugo'), (9, 'Vigo')");
            Importar(imp, idLugo);
            Assert.Equal("1,Lugo|3,Lugo|9,Vigo", Filas("SELECT id, poblacion FROM i6_dest.lugo ORDER BY id"));
        }

        [Fact]
        public void IncrementalPorFechaSoloTraeLasFilasNuevas()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "inc");
            Importar(imp, idVol, "fecha");
            Entorno.SqlPg("UPDATE i6_src." + Tabla + " SET nombre = 'Ana2' WHERE id = 1; INSERT INTO i6_src." + Tabla + " VALUES (5,'Eva','Vigo','2024-05-01 12:00',50),(6,'Fede','Lugo','2024-05-02 12:00',60)");
            Importar(imp, idVol, "fecha");
            // Umbral = MAX(fecha) en destino - 5 min: vuelven la 4 y las dos nuevas; la 1 cambiada es antigua.
            Assert.Equal("3,3,3,Completado", Filas(Ultima));
            // Rows 5 and 6 were appended. Row 1 keeps its old name because its fecha is below the
            // threshold and it was not read again.
            Assert.Equal("1,Ana|2,Blas|3,Carla|4,Dani|5,Eva|6,Fede", Filas("SELECT id, nombre FROM i6_dest.inc ORDER BY id"));
        }

        [Fact]
        public void CondicionConDosVariablesYUnaDesconocidaQueSeDejaTalCual()
        {
            var (f, imp, idCx) = Preparar();
            Assert.True(f.addVariable("desde", "SELECT CAST('2024-02-01' AS DATETIME)"));
            Assert.True(f.addVariable("ciudad", "SELECT 'Ourense'"));
            // Only desde and ciudad are defined, so $nodefinida$ stays literal and its clause
            // holds for every row. Of the rest, only rows 2 and 3 have a fecha from February on
            // and a city other than Ourense.
            int idVol = Volcado(f, imp, idCx, "filtro", "fecha >= '$desde$' AND ciudad <> '$ciudad$' AND nombre <> '$nodefinida$'");
            Importar(imp, idVol);
            Assert.Equal("2,Blas|3,Carla", Filas("SELECT id, nombre FROM i6_dest.filtro ORDER BY id"));
            // Each substituted value is logged per import in the order substituted. The unknown
            // variable leaves no row.
            Assert.Equal("desde,2024-02-01 00:00:00.000|ciudad,Ourense", Filas("SELECT v.nombre, iv.valor FROM importador.importaciones_variables_valores iv JOIN importador.variables v USING (id_variable) ORDER BY iv.id_importacion_variable_valor"));
        }

        /// <summary>Normaliza la columna ciudad (la tercera) en la tabla i6_ciudades.</summary>
        static void NormalizarCiudad() => Entorno.Sql("INSERT INTO importador.normalizacion (tabla, campo_pk, campo_valor) VALUES ('i6_ciudades', 'id_ciudad', 'ciudad'); " +
            "UPDATE importador.campos SET id_normalizacion = LAST_INSERT_ID() WHERE nombre = 'ciudad'");

        [Fact]
        public void CampoNormalizadoQueNoEsLaPrimeraColumna()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "norm");
            NormalizarCiudad();
            // 250 filas, un lote justo, y una ciudad NULL.
            Entorno.SqlPg("INSERT INTO i6_src." + Tabla + " (id, nombre, ciudad) SELECT g, 'n' || g, CASE WHEN g > 5 THEN 'Lugo' END FROM generate_series(5, 250) g");
            Importar(imp, idVol);
            Assert.Equal("3,250,250,Completado", Filas(Ultima));
            // City ids follow first appearance in source order: Lugo 1, Vigo 2, Ourense 3. Row 5
            // has a NULL city, so its id prints empty, and rows 6 to 250 are all Lugo.
            Assert.Equal("1,Ana,1|2,Blas,2|3,Carla,1|4,Dani,3|5,n5,|6,n6,1", Filas("SELECT id, nombre, id_ciudad FROM i6_dest.norm WHERE id <= 6 ORDER BY id"));
            Assert.Equal("1,Lugo|2,Vigo|3,Ourense", Filas("SELECT * FROM i6_dest.i6_ciudades ORDER BY 1"));
        }

        [Fact]
        public void ValorMasLargoQueLaColumnaLaEnsanchaYLlegaEntero()
        {
            var (f, imp, idCx) = Preparar();
            // Adds a binary column filled on row 1 only, to check that the bytes survive the text
            // INSERT path.
            Entorno.SqlPg("ALTER TABLE i6_src." + Tabla + " ADD COLUMN foto bytea; UPDATE i6_src." + Tabla + " SET foto = '\\x00ff41' WHERE id = 1");
            int idVol = Volcado(f, imp, idCx, "ancho");
            NormalizarCiudad();   // con un campo normalizado la escritura va por INSERT de texto
            Importar(imp, idVol);
            // The first run keeps the source width of 20.
            Assert.Equal("varchar(20)", Filas("SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'i6_dest' AND TABLE_NAME = 'ancho' AND COLUMN_NAME = 'nombre'"));
            Entorno.SqlPg("ALTER TABLE i6_src." + Tabla + " ALTER nombre TYPE varchar(400); UPDATE i6_src." + Tabla + " SET nombre = repeat('x', 300) WHERE id = 2");
            Importar(imp, idVol);
            Assert.Equal("3,4,4,Completado", Filas(Ultima));
            // After the source column grows to 400 and a 300-character value arrives, the
            // destination column is widened to varchar(1000) and the value lands whole.
            Assert.Equal("varchar(1000)", Filas("SELECT COLUMN_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'i6_dest' AND TABLE_NAME = 'ancho' AND COLUMN_NAME = 'nombre'"));
            Assert.Equal("1,3|2,300|3,5|4,4", Filas("SELECT id, CHAR_LENGTH(nombre) FROM i6_dest.ancho ORDER BY id"));
            // Row 1 keeps its three bytes; row 2 has no photo, so its cell is empty.
            Assert.Equal("00FF41|", Filas("SELECT HEX(foto) FROM i6_dest.ancho WHERE id < 3 ORDER BY id"));
        }

        [Fact]
        public void IncrementalSobreLaMismaTablaQuitaLasFilasBorradasEnOrigen()
        {
            var (f, imp, idCx) = Preparar();
            // The destination table has the same name as the source table.
            int idVol = Volcado(f, imp, idCx, Tabla);
            Importar(imp, idVol, "fecha");
            Entorno.SqlPg("DELETE FROM i6_src." + Tabla + " WHERE id IN (2, 3)");
            Importar(imp, idVol, "fecha");
            // Rows 2 and 3 are gone even though an incremental run only reads rows by fecha.
            Assert.Equal("1,Ana|4,Dani", Filas("SELECT id, nombre FROM i6_dest." + Tabla + " ORDER BY id"));
        }
    }
}
