/*
 * Builds small origin databases from one DDL template, runs discovery into the catalog, and
 * compares the result with the flat string Modelo produces. Discovery runs either in one call or
 * step by step: schemas, then tables from a name-to-id map, then fields. A second pass must keep
 * existing ids. The native PostgreSQL connector is used only after configuracion_app enables
 * conectores_nativos. Re-discovery compares a volcado's mapped fields with the current origin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ImportadorBD.Logica;
using Xunit;
using Fachada = ImportadorBD.Logica.ConexionServidor;

namespace ImportadorBD.Tests
{
    /// <summary>Descubrimiento del modelo de un origen PostgreSQL (esquema i5_d de `origen`) por ODBC y por el
    /// cliente nativo, y de un origen MariaDB (base i5_origen) por ODBC; re-descubrimiento de un volcado.</summary>
    public class DescubrimientoTests
    {
        /// <summary>Tablas y vistas con sus campos, tipo y clave (*) tal como quedan en el catálogo.</summary>
        private static string Modelo(string esquema) => Convert.ToString(Entorno.Valor(
            "SELECT GROUP_CONCAT(CONCAT(t.nombre, IF(t.es_vista = 1, '(vista)', ''), '.', c.nombre, ':', ct.campo_tipo, IF(c.is_pk = 1, '*', '')) ORDER BY t.nombre, c.nombre) " +
            "FROM importador.campos c JOIN importador.tablas t USING (id_tabla) JOIN importador.esquemas e USING (id_esquema) " +
            "JOIN importador.campos_tipos ct USING (id_campo_tipo) WHERE e.nombre = '" + esquema + "'"));

        /// <summary>
        /// Both key columns of i5_linea carry *, the view has no key, and timestamp and datetime
        /// both map to System.DateTime.
        /// </summary>
        private const string Esperado = "i5_cliente.alta:System.DateTime,i5_cliente.id:System.Int32*,i5_cliente.nombre:System.String," +
            "i5_linea.importe:System.Decimal,i5_linea.n:System.Int32*,i5_linea.pedido:System.Int32*,i5_vista(vista).id:System.Int32,i5_vista(vista).nombre:System.String";

        /// <summary>Nombres únicos en el servidor: el driver ODBC de MariaDB busca las claves (KeyInfo) de cualquier
        /// tabla en la base de la conexión, y una tabla homónima en otra base tumba el proceso.</summary>
        private const string Tablas = "CREATE TABLE {0}.i5_cliente (id int PRIMARY KEY, nombre varchar(40), alta {1}); " +
            "CREATE TABLE {0}.i5_linea (pedido int, n int, importe decimal(10,2), PRIMARY KEY (pedido, n)); CREATE VIEW {0}.i5_vista AS SELECT id, nombre FROM {0}.i5_cliente";

        private static void OrigenPg() => Entorno.SqlPg("DROP SCHEMA IF EXISTS i5_d CASCADE; CREATE SCHEMA i5_d; " + string.Format(Tablas, "i5_d", "timestamp"));

        /// <summary>
        /// The origin database is dropped and recreated on every call.
        /// </summary>
        private static void OrigenMariaDb() => Entorno.Sql("DROP DATABASE IF EXISTS i5_origen; CREATE DATABASE i5_origen; " + string.Format(Tablas, "i5_origen", "datetime"));

        private static Fachada Fachada()
        {
            // Each call opens a new facade on the central connection string.
            var f = new Fachada();
            f.Conectar(Entorno.CadenaCentral);
            return f;
        }

        [Fact]
        public void PostgreSqlPorOdbcLlenaElCatalogoYUnaSegundaPasadaConservaLosIds()
        {
            var cs = Entorno.CatalogoNuevo();
            OrigenPg();
            var f = Fachada();
            var mal = Entorno.RegistrarOrigen(cs, "pg mal", "PostgreSQL", "PostgreSQL Unicode", "5432", "i5_no_existe");
            // A connection to a database that does not exist returns false from ConectarODBC.
            Assert.False(new Importaciones(f, mal.Id.Value).ConectarODBC());

            int idCx = Entorno.RegistrarOrigen(cs, "pg", "PostgreSQL", "PostgreSQL Unicode", "5432", "origen").Id.Value;
            var imp = new Importaciones(f, idCx);
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            var log = new List<string>();
            Assert.True(imp.Descubrir(log.Add, null), string.Join("\n", log));
            Assert.Contains("Descubrimiento completado.", log);
            Assert.Equal(Esperado, Modelo("i5_d"));
            // email is excluded so the id list can be compared before and after that column is
            // added.
            const string ids = "SELECT GROUP_CONCAT(e.id_esquema, '/', t.id_tabla, '/', c.id_campo ORDER BY c.id_campo) FROM importador.campos c " +
                "JOIN importador.tablas t USING (id_tabla) JOIN importador.esquemas e USING (id_esquema) WHERE e.nombre = 'i5_d' AND c.nombre <> 'email'";
            object antes = Entorno.Valor(ids);

            // Segunda pasada por pasos, solo del esquema i5_d, con un campo nuevo en el origen.
            Entorno.SqlPg("ALTER TABLE i5_d.i5_cliente ADD COLUMN email varchar(80)");
            Assert.True(imp.DescubrirEsquemas());
            int idEsq = Convert.ToInt32(Entorno.Valor("SELECT id_esquema FROM importador.esquemas WHERE nombre = 'i5_d'"));
            // DescubrirTablas takes a Hashtable from schema name to catalog id.
            Assert.True(imp.DescubrirTablas(new Hashtable { { "i5_d", idEsq } }));
            // Tabla entries are rebuilt from the catalog rows, giving DescubrirCampos both ids and
            // names.
            var tablas = f.getTableBy("tablas", "id_esquema", idEsq).Rows.Cast<DataRow>().Select(r => new Importaciones.Tabla
                { id_esquema = (ulong)idEsq, nombre_esquema = "i5_d", id_tabla = Convert.ToUInt64(r["id_tabla"]), nombre_tabla = r["nombre"].ToString() }).ToList();
            Assert.Equal(3, tablas.Count);
            Assert.True(imp.DescubrirCampos(tablas));
            // Existing schema, table and field ids survive the second pass; only the new field is
            // added.
            Assert.Equal(antes, Entorno.Valor(ids));
            Assert.Equal(Esperado.Replace("alta:System.DateTime,", "alta:System.DateTime,i5_cliente.email:System.String,"), Modelo("i5_d"));
        }

        [Fact]
        public void PostgreSqlPorElClienteNativoCuandoLaConfiguracionLoActiva()
        {
            var cs = Entorno.CatalogoNuevo();
            OrigenPg();
            var f = Fachada();
            // Driver ODBC inexistente: solo el conector nativo (Npgsql) puede llegar al origen.
            int idCx = Entorno.RegistrarOrigen(cs, "pg nativo", "PostgreSQL", "PostgreSQL Inexistente", "5432", "origen").Id.Value;
            int idMy = Entorno.RegistrarOrigen(cs, "my", "MySQL", "MariaDB Unicode", Entorno.Puerto, "mysql").Id.Value;
            // An empty string means a native connector exists for the connection's type.
            Assert.Equal("", new Importaciones(f, idCx).ComprobarNativo());
            Assert.Equal("El tipo 'MySQL' no tiene conector nativo (solo ODBC).", new Importaciones(f, idMy).ComprobarNativo());
            Assert.Equal((true, false), (ImportadorBD.Datos.ConectorNativo.NativoDisponible("PostgreSQL"), ImportadorBD.Datos.ConectorNativo.NativoDisponible("MySQL")));
            // Without the setting, the missing ODBC driver makes the connection fail.
            Assert.False(new Importaciones(f, idCx).ConectarODBC());

            Entorno.Sql("UPDATE importador.configuracion_app SET valor = '1' WHERE clave = 'conectores_nativos'");
            var imp = new Importaciones(f, idCx);
            // With the setting on, an Importaciones created afterwards connects through Npgsql
            // despite the missing driver.
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            Entorno.SqlPg("ALTER TABLE i5_d.i5_cliente ADD COLUMN nota text");
            Assert.True(imp.Descubrir());
            // A text column is recorded as System.String(long).
            Assert.Equal(Esperado.Replace("nombre:System.String,", "nombre:System.String,i5_cliente.nota:System.String(long),"), Modelo("i5_d"));

            // La tabla destino de un volcado con el campo text se crea con él (LONGTEXT).
            Entorno.Sql("DROP DATABASE IF EXISTS i5_dn");
            int idTab = Convert.ToInt32(Entorno.Valor("SELECT id_tabla FROM importador.tablas WHERE nombre = 'i5_cliente'"));
            Assert.True(f.addVolcado(idTab, "i5_dn", "cliente", null, false, false, null, null, null, null));
            int idVol = f.getIdVolcadoPorTablaDestino(idTab, "i5_dn", "cliente");
            Assert.True(f.addAllCamposVolcado(idVol));
            Assert.True(imp.ConectarDestino(), imp.UltimoErrorDestino);
            // Creates the destination table for the volcado in the database just dropped, turning
            // the long string into LONGTEXT.
            Assert.True(imp.GenerarTablaDestinoVolcado(idVol));
            Assert.Equal("longtext", Entorno.Valor("SELECT data_type FROM information_schema.columns WHERE table_schema = 'i5_dn' AND column_name = 'nota'"));
        }

        [Fact]
        public void MariaDbPorOdbcYUnaCancelacionDeshaceElDescubrimiento()
        {
            var cs = Entorno.CatalogoNuevo();
            OrigenMariaDb();
            var imp = new Importaciones(Fachada(), Entorno.RegistrarOrigen(cs, "my", "MySQL", "MariaDB Unicode", Entorno.Puerto, "i5_origen").Id.Value);
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            // A cancel callback that returns true makes Descubrir return false and leaves no
            // schema rows behind.
            Assert.False(imp.Descubrir(null, () => true));
            Assert.Equal(0L, Convert.ToInt64(Entorno.Valor("SELECT COUNT(*) FROM importador.esquemas")));
            Assert.True(imp.Descubrir());
            // The MariaDB origin yields the same model string as PostgreSQL.
            Assert.Equal(Esperado, Modelo("i5_origen"));
        }

        [Fact]
        public void RedescubrirModeloSenalaElCampoNuevoYElRetirado()
        {
            var cs = Entorno.CatalogoNuevo();
            OrigenMariaDb();
            var f = Fachada();
            int idCx = Entorno.RegistrarOrigen(cs, "my", "MySQL", "MariaDB Unicode", Entorno.Puerto, "i5_origen").Id.Value;
            var imp = new Importaciones(f, idCx);
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            // Only i5_cliente is registered, by hand, so the volcado covers just that table.
            ulong idEsq = f.addEsquema(idCx, "i5_origen"), idTab = f.addTabla(idEsq, "i5_cliente", "", false);
            Assert.True(imp.DescubrirCampos(new List<Importaciones.Tabla> { new Importaciones.Tabla { id_esquema = idEsq, nombre_esquema = "i5_origen", id_tabla = idTab, nombre_tabla = "i5_cliente" } }));
            Assert.True(f.addVolcado((int)idTab, "i5_dest", "cliente", null, false, false, null, null, null, null));
            int idVol = f.getIdVolcadoPorTablaDestino((int)idTab, "i5_dest", "cliente");
            Assert.True(f.addAllCamposVolcado(idVol));

            Entorno.Sql("ALTER TABLE i5_origen.i5_cliente ADD COLUMN email varchar(80), DROP COLUMN alta");
            // Each report row pairs an origin field with MAPEADO, NUEVO or RETIRADO, plus PK for
            // key fields.
            var informe = imp.RedescubrirModelo(idVol).Rows.Cast<DataRow>().Select(r => r["campo_origen"] + ":" + r["estado"] + ":" + r["clave"]);
            Assert.Equal("id:MAPEADO:PK,nombre:MAPEADO:,email:NUEVO:,alta:RETIRADO:", string.Join(",", informe));
            // An id with no volcado gives an empty report.
            Assert.Empty(imp.RedescubrirModelo(idVol + 1).Rows);

            // Una tabla del origen que no se puede leer da error, no todos sus campos retirados.
            Entorno.Sql("DROP TABLE i5_origen.i5_cliente");
            var log = new List<string>();
            // The unreadable volcado is logged on a line starting with "  ! error" and contributes
            // no rows.
            Assert.Empty(imp.RedescubrirModeloConexion(idCx, log.Add).Rows);
            Assert.Contains(log, l => l.StartsWith("  ! error en volcado " + idVol));
        }
    }
}
