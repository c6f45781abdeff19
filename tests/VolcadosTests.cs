/*
 * Integration tests drive the volcado workflow against a real PostgreSQL origin and the local
 * MariaDB. Each test first calls Preparar, which resets the catalog, drops i5_dest, recreates the
 * i5_v origin tables, and then registers the origin, discovers its fields and creates one volcado
 * per table. The tests then cover destination table generation, column and key upkeep, program
 * views with cascade deletes, and the PRE environment switch. All tests share the Entorno
 * databases and the static ServicioConfig, so the PRE test restores that state in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ImportadorBD.Logica;
using Xunit;
using Fachada = ImportadorBD.Logica.ConexionServidor;

namespace ImportadorBD.Tests
{
    /// <summary>Volcados del origen PostgreSQL (esquema i5_v de `origen`) a la MariaDB local (esquema i5_dest), con su
    /// mapeo de campos y la tabla destino, como los dan de alta y mantienen las pantallas del editor.</summary>
    public class VolcadosTests
    {
        /// <summary>
        /// An id expected to be absent from the fresh catalog, used to reach each method's
        /// not-found result: false, empty, zero or a message.
        /// </summary>
        private const int Desconocido = 9999;

        /// <summary>Catálogo nuevo; origen con cliente y linea descubiertas; volcado de cliente con sus campos renombrados
        /// (c_…) y de linea con todos; Importaciones conectada al origen y al destino.</summary>
        private static (Fachada f, Importaciones imp, int idCx, int vCliente, int vLinea) Preparar()
        {
            // The catalog is reset before anything is registered, so every id below comes from a
            // clean state.
            var cs = Entorno.CatalogoNuevo();
            // Each test starts with no destination tables, which the first test checks before any
            // generation.
            Entorno.Sql("DROP DATABASE IF EXISTS i5_dest");
            // cliente has a single-column key and mixed types, while linea has the composite key
            // (pedido, n), so both key shapes reach the destination.
            Entorno.SqlPg("DROP SCHEMA IF EXISTS i5_v CASCADE; CREATE SCHEMA i5_v; " +
                "CREATE TABLE i5_v.cliente (id int PRIMARY KEY, nombre varchar(40), saldo numeric(12,2), alta timestamp); " +
                "CREATE TABLE i5_v.linea (pedido int, n int, texto varchar(200), PRIMARY KEY (pedido, n))");
            int idCx = Entorno.RegistrarOrigen(cs, "pg", "PostgreSQL", "PostgreSQL Unicode", "5432", "origen").Id.Value;
            var f = new Fachada();
            f.Conectar(Entorno.CadenaCentral);
            // Importaciones needs both the origin and the destination connection open before
            // discovery and generation, and each assert shows the last error text on failure.
            var imp = new Importaciones(f, idCx);
            Assert.True(imp.ConectarODBC(), imp.UltimoErrorODBC);
            Assert.True(imp.ConectarDestino(), imp.UltimoErrorDestino);
            ulong idEsq = f.addEsquema(idCx, "i5_v");
            // Each Tabla carries the schema id and name plus the catalog id from addTabla, which
            // DescubrirCampos uses to store the discovered fields.
            var tablas = new[] { "cliente", "linea" }.Select(t => new Importaciones.Tabla { id_esquema = idEsq, nombre_esquema = "i5_v", nombre_tabla = t, id_tabla = f.addTabla(idEsq, t) }).ToList();
            Assert.True(imp.DescubrirCampos(tablas));
            var v = tablas.Select(t =>
            {
                // addVolcado only returns a bool, so the new id is read back by source table,
                // destination schema and destination table.
                Assert.True(f.addVolcado((int)t.id_tabla, "i5_dest", t.nombre_tabla, null, false, false, null, null, null, null));
                return f.getIdVolcadoPorTablaDestino((int)t.id_tabla, "i5_dest", t.nombre_tabla);
            }).ToArray();
            // cliente fields are mapped one by one with a c_ prefix, while linea gets
            // addAllCamposVolcado, which keeps the origin names (pedido, n, texto).
            foreach (DataRow r in f.getAllCamposViewByIdVolcado(v[0]).Rows)
                Assert.True(f.addCampoVolcado(v[0], Convert.ToInt32(r["Id"]), "c_" + r["Nombre campo"]));
            Assert.True(f.addAllCamposVolcado(v[1]));
            // v[0] is cliente and v[1] is linea, following the array order above.
            return (f, imp, idCx, v[0], v[1]);
        }

        /// <summary>Columnas de la tabla destino: nombre, tipo y PRI.</summary>
        private static string Columnas(string tabla) => Convert.ToString(Entorno.Valor(
            "SELECT GROUP_CONCAT(column_name, ' ', column_type, IF(column_key = 'PRI', ' PRI', '') ORDER BY ordinal_position) " +
            "FROM information_schema.columns WHERE table_schema = 'i5_dest' AND table_name = '" + tabla + "'"));

        [Fact]
        public void VolcadoConSuMapeoGeneraLaTablaDestinoConTiposYClave()
        {
            var (f, imp, idCx, vCliente, vLinea) = Preparar();
            // Mapped names keep the origin column order.
            Assert.Equal("c_id,c_nombre,c_saldo,c_alta", string.Join(",", f.getAllCamposViewByIdVolcado(vCliente).Rows.Cast<DataRow>().Select(r => r["Nombre destino"])));
            Assert.False(imp.ExisteTablaDestinoVolcado(vCliente));
            // An unknown volcado makes both generation and the existence check return false rather
            // than throw.
            Assert.False(imp.GenerarTablaDestinoVolcado(Desconocido));
            Assert.False(imp.ExisteTablaDestinoVolcado(Desconocido));

            Assert.True(imp.GenerarTablaDestinoVolcado(vCliente));
            Assert.True(imp.GenerarTablaDestinoVolcado(vLinea));
            Assert.True(imp.ExisteTablaDestinoVolcado(vCliente));
            // numeric(12,2) comes out as decimal(65,30) and timestamp as datetime, and only the
            // key column is marked PRI.
            Assert.Equal("c_id int(11) PRI,c_nombre varchar(40),c_saldo decimal(65,30),c_alta datetime", Columnas("cliente"));
            // Both parts of the composite key are marked PRI.
            Assert.Equal("pedido int(11) PRI,n int(11) PRI,texto varchar(200)", Columnas("linea"));

            // Each view row is flattened to origin>schema.table:field count:exists, and it reads
            // Sí only after generation.
            var vista = f.getVolcadosByConexionView(idCx).Rows.Cast<DataRow>().Select(r => r["Tabla origen"] + ">" + r["Esquema destino"] + "." + r["Tabla destino"] + ":" + r["Nº Campos"] + ":" + r["Destino existe"]);
            Assert.Equal("cliente>i5_dest.cliente:4:Sí,linea>i5_dest.linea:3:Sí", string.Join(",", vista));
            DataRow volcado = f.getVolcadoById(vLinea).Rows[0];
            Assert.Equal("linea", volcado["tabla_destino"]);
            // nombre1 holds the origin schema name.
            Assert.Equal("i5_v", volcado["nombre1"]);
        }

        [Fact]
        public void ColumnasDestinoSeCreanMapeanCambianDeTipoYSeEliminan()
        {
            var (f, imp, _, vCliente, vLinea) = Preparar();
            Assert.True(imp.GenerarTablaDestinoVolcado(vCliente));
            // Dropping two columns leaves c_id and c_nombre, so the repair reports 2 present and 2
            // created.
            Entorno.Sql("ALTER TABLE i5_dest.cliente DROP COLUMN c_saldo, DROP COLUMN c_alta");
            Assert.Equal("i5_dest.cliente — columnas ya presentes: 2, creadas ahora: 2", imp.CrearColumnasFaltantesVolcado(vCliente));
            // Unlike the bool methods, this one reports an unknown volcado as text.
            Assert.Equal("No se encontró el volcado.", imp.CrearColumnasFaltantesVolcado(Desconocido));

            Entorno.SqlPg("ALTER TABLE i5_v.cliente ADD COLUMN email varchar(80), ADD COLUMN movil varchar(20)");
            // A null result means the mapping and the column were created.
            Assert.Null(imp.MapearCampoAVolcado(vCliente, "email", "c_email"));
            // A blank destination name falls back to the origin name, so the column is created as
            // movil.
            Assert.Null(imp.MapearCampoAVolcado(vCliente, "movil", " "));
            // fax does not exist in the origin yet, so it cannot be registered.
            Assert.Equal("No se pudo dar de alta 'fax' en el catálogo.", imp.MapearCampoAVolcado(vCliente, "fax", "c_fax"));
            Assert.Equal("c_id int(11) PRI,c_nombre varchar(40),c_saldo decimal(65,30),c_alta datetime,c_email varchar(80),movil varchar(20)", Columnas("cliente"));

            // The plan carries the ALTER text, and applying it changes the column and stores the
            // new type in the catalog as tipo_catalogo.
            var plan = imp.PlanificarCambioTipo(vCliente, "nombre", "c_nombre", "System.Int32");
            Assert.Equal("ALTER TABLE `i5_dest`.`cliente` MODIFY COLUMN `c_nombre` INT NULL;", plan.SqlAlter);
            Assert.Null(imp.AplicarCambioTipo(plan));
            Assert.Contains("c_nombre int(11),", Columnas("cliente"));
            Assert.Equal("System.Int32", f.getCamposDestinoByIdVolcado(vCliente).Rows.Cast<DataRow>().Single(r => (string)r["campo"] == "nombre")["tipo_catalogo"]);
            // A type with no MySQL equivalent gives a plan with no ALTER and a warning.
            var sinTipo = imp.PlanificarCambioTipo(vCliente, "email", "c_email", "System.DateTimeOffset");
            Assert.False(sinTipo.RequiereAlter);
            Assert.Equal("Sin equivalencia MySQL para System.DateTimeOffset; se mantiene el tipo actual.", sinTipo.Aviso);
            // linea has no destination table in this test, so the current type reads as (no
            // existe).
            Assert.Equal("(no existe)", imp.PlanificarCambioTipo(vLinea, "texto", "texto", "System.Int32").TipoActualDestino);

            // The origin names ending in l are email and movil, so two ids are picked.
            var ids = f.getAllCamposViewByIdVolcado(vCliente).Rows.Cast<DataRow>().Where(r => ((string)r["Nombre campo"]).EndsWith("l")).Select(r => Convert.ToInt32(r["Id"])).ToList();
            // The return value counts the dropped columns, and the table goes back to its first
            // four columns.
            Assert.Equal(2, imp.EliminarColumnasDestino(vCliente, ids));
            Assert.Equal("c_id int(11) PRI,c_nombre int(11),c_saldo decimal(65,30),c_alta datetime", Columnas("cliente"));
            // An unknown volcado drops nothing and returns 0.
            Assert.Equal(0, imp.EliminarColumnasDestino(Desconocido, ids));

            // Solo las columnas del origen con datos se mapean, también la que no estaba en el catálogo.
            Entorno.SqlPg("ALTER TABLE i5_v.cliente ADD COLUMN fax varchar(20); INSERT INTO i5_v.cliente (id, fax) VALUES (1, '981')");
            Assert.Equal(new[] { 2, 5, 7 }, imp.SeleccionarColumnasConDatos(vCliente));
            // The mapped names now read id instead of c_id and include fax, while the other
            // mappings keep their names.
            Assert.Equal("id,c_nombre,c_saldo,c_alta,c_email,movil,fax", string.Join(",", f.getAllCamposViewByIdVolcado(vCliente).Rows.Cast<DataRow>().Select(r => r["Nombre destino"])));
        }

        [Fact]
        public void ClavesDelDestinoSeComparanQuitanYCrean()
        {
            var (_, imp, _, _, vLinea) = Preparar();
            Assert.True(imp.GenerarTablaDestinoVolcado(vLinea));
            // Indexes cannot be read from a PostgreSQL origin, so only the destination keys come
            // back, together with a warning.
            var pk = Assert.Single(imp.CompararClavesVolcado(vLinea, out string aviso));
            Assert.StartsWith("El origen es PostgreSQL: no se pueden leer sus índices", aviso);
            Assert.Equal("Solo en destino PRIMARY pedido, n", pk.Estado + " " + pk.Tipo + " " + pk.Columnas);
            // A null result means the key was dropped, after which the comparison finds nothing.
            Assert.Null(imp.QuitarClaveEnDestino(pk));
            Assert.Empty(imp.CompararClavesVolcado(vLinea, out aviso));

            // The primary key is rebuilt from an explicit ComparacionClave, and the next call adds
            // a non-unique index under its suggested name.
            Assert.Null(imp.CrearClaveEnDestino(new ComparacionClave { EsquemaDestino = "i5_dest", TablaDestino = "linea", EsPrimary = true, EsUnica = true, ColumnasDestino = new List<string> { "pedido", "n" } }));
            Assert.Null(imp.CrearClaveEnDestino(new ComparacionClave { EsquemaDestino = "i5_dest", TablaDestino = "linea", NombreSugerido = "idx_texto", ColumnasDestino = new List<string> { "texto" } }));
            // The entry taken from the destination-only comparison is rejected with this message.
            Assert.Equal("Clave sin columnas mapeadas.", imp.CrearClaveEnDestino(pk));
            var claves = imp.CompararClavesVolcado(vLinea, out aviso).Select(c => c.Tipo + " " + c.Destino);
            Assert.Equal("PRIMARY PRIMARY (pedido, n),INDEX idx_texto (texto)", string.Join(",", claves));
            // An unknown volcado gives an empty list and sets the out warning.
            Assert.Empty(imp.CompararClavesVolcado(Desconocido, out aviso));
            Assert.Equal("No se encontró el origen del volcado.", aviso);
        }

        [Fact]
        public void VistasDelProgramaYBorradosEnCascada()
        {
            var (f, imp, idCx, vCliente, vLinea) = Preparar();
            // The test relies on a server row named local already being in the catalog.
            int idSrv = Convert.ToInt32(Entorno.Valor("SELECT id_servidor FROM importador.servidores WHERE nombre = 'local'"));
            Assert.True(f.addPrograma("i5 diario", new DateTime(2024, 1, 1, 6, 30, 0), true, idCx, 2, false, idSrv, false));
            // addPrograma returns only a bool, so the new id is taken as the highest one.
            int idProg = Convert.ToInt32(Entorno.Valor("SELECT MAX(id_programa) FROM importador.programas"));
            Assert.True(f.addProgramaVolcado(idProg, vCliente));
            Assert.Equal(vCliente, Convert.ToInt32(Assert.Single(f.getProgramasVolcadosByPrograma(idProg).Rows.Cast<DataRow>())["id_volcado"]));
            // This view lists every volcado of the connection, with S true only for those attached
            // to the program.
            var sel = f.getProgramasVolcadosSeleccionadosByPrograma(idProg).Rows.Cast<DataRow>().Select(r => r["T. origen"] + ":" + r["S"]);
            Assert.Equal("cliente:True,linea:False", string.Join(",", sel.OrderBy(s => s)));
            DataRow prog = Assert.Single(f.getAllProgramasView().Rows.Cast<DataRow>());
            // With period argument 2 and 06:30, the view shows diariamente a las 06:30 in the
            // column named DetaEjecutar_Solo_OKlle.
            Assert.Equal("i5 diario pg 1 diariamente a las 06:30 local", prog["Nombre"] + " " + prog["Conexión"] + " " + prog["Nº Volcados"] + " " + prog["DetaEjecutar_Solo_OKlle"] + " " + prog["Servidor Ejecución"]);
            Assert.NotEqual(0UL, f.CrearImportacion(vCliente, idProg));

            // Deleting the connection is refused while schemas or programs still hang from it.
            Assert.StartsWith("La conexión tiene esquemas y/o programas asociados.", f.deleteConexionCascada(idCx));
            Assert.Null(f.deleteVolcadoCascada(vCliente));
            var deps = f.getDependenciasVolcado(vCliente).Rows.Cast<DataRow>().Sum(r => Convert.ToInt64(r["filas"]));
            // After the cascade, the dependency counts plus the volcado row itself must add up to
            // zero.
            Assert.Equal(0L, deps + Convert.ToInt64(Entorno.Valor("SELECT COUNT(*) FROM importador.volcados WHERE id_volcado = " + vCliente)));
            // Deleting cliente leaves linea's three mapped fields untouched.
            Assert.Equal(3, f.getAllCamposViewByIdVolcado(vLinea).Rows.Count);
            // Dependents go first (volcado, program, schemas), and only then can the connection
            // cascade succeed.
            Assert.Null(f.deleteVolcadoCascada(vLinea));
            Assert.True(f.deletePrograma(idProg));
            Assert.True(f.deleteAllEsquemas(idCx));
            Assert.Null(f.deleteConexionCascada(idCx));
            Assert.Empty(f.getAllParametrosValoresByConexion(idCx).Rows);
            Assert.Equal(0L, Convert.ToInt64(Entorno.Valor("SELECT COUNT(*) FROM importador.conexiones")));
        }

        [Fact]
        public void EntornoPreConectaAlIpPreYRechazaElServidorSinEl()
        {
            var (f, _, idCx, _, vLinea) = Preparar();
            Entorno.Configurar("ServidorImportador.ConnectionStringPre", "", "ServidorImportador.PuertoPre", "3399");
            int idSrv = Convert.ToInt32(Entorno.Valor("SELECT id_servidor FROM importador.servidores WHERE nombre = 'local'"));
            // Producción apunta a un puerto cerrado: solo el entorno PRE (ip_pre/puerto_pre) llega a la MariaDB local.
            Assert.True(f.updateServidor("127.0.0.1", "local", 1, Entorno.Usuario, Entorno.Clave, Environment.MachineName, idSrv, idSrv));
            // UsarEntornoPre changes static state, so finally always switches it back and later
            // tests do not run in PRE.
            try
            {
                ServicioConfig.UsarEntornoPre(true);
                Assert.True(ServicioConfig.EsPre);
                Assert.Equal(Entorno.CadenaCentral.Replace("port=" + Entorno.Puerto, "port=3399"), ServicioConfig.ConnectionString);
                var imp = new Importaciones(f, idCx);
                // In PRE mode a server without ip_pre is rejected even though its production
                // address is set.
                Assert.False(imp.ConectarDestino());
                Assert.StartsWith("Modo PRE: el servidor destino 'local' no tiene entorno PRE (ip_pre) configurado.", imp.UltimoErrorDestino);
                // Setting the PRE address to the real MariaDB port lets the same Importaciones
                // connect and generate.
                Assert.True(f.updateServidorPre(idSrv, "127.0.0.1", int.Parse(Entorno.Puerto)));
                Assert.True(imp.ConectarDestino(), imp.UltimoErrorDestino);
                Assert.True(imp.GenerarTablaDestinoVolcado(vLinea));
                Assert.True(imp.ExisteTablaDestinoVolcado(vLinea));
            }
            finally { ServicioConfig.UsarEntornoPre(false); }
            Assert.Equal(Entorno.CadenaCentral, ServicioConfig.ConnectionString);
            // Back in production, the server points at port 1, so the destination connection
            // fails.
            Assert.False(new Importaciones(f, idCx).ConectarDestino());
        }
    }
}
