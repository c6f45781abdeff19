/*
 * Checks the catalog that drives imports. The work schema is created in an empty catalog, and a
 * second pass leaves stored data alone. Server, driver and connection records go through insert,
 * read, key change and delete. Connection parameters are turned into ODBC, native and destination
 * connection strings.
 */
using System;
using ImportadorBD.Datos;
using Xunit;

namespace ImportadorBD.Tests
{
    public class CatalogoTests
    {
        [Fact]
        public void EsquemaSeCreaEnCatalogoVacioYSegundaPasadaEsInocua()
        {
            var cs = Entorno.CatalogoNuevo();
            // On a fresh catalog the schema review reports nothing missing.
            Assert.Contains("Faltan           : 0", cs.RevisarEsquemaTrabajo());
            Entorno.Sql("INSERT INTO importador.configuracion_app (clave, valor) VALUES ('prueba', 'x') ON DUPLICATE KEY UPDATE valor = 'x'");
            // A second AsegurarEsquemaTrabajo returns an empty report and keeps the configuration
            // value written just before.
            Assert.Equal("", cs.AsegurarEsquemaTrabajo());
            Assert.Contains("Faltan           : 0", cs.RevisarEsquemaTrabajo());
            Assert.Equal("x", Entorno.Valor("SELECT valor FROM importador.configuracion_app WHERE clave = 'prueba'"));
            // After both passes there are still seven seeded states, so seeding does not duplicate
            // them.
            Assert.Equal(7L, Convert.ToInt64(Entorno.Valor("SELECT COUNT(*) FROM importador.estados")));
            Entorno.Sql("DROP TABLE importador.servicios_estado");
            // A dropped table shows up in the review's missing list.
            Assert.Contains("  - servicios_estado", cs.RevisarEsquemaTrabajo());
        }

        [Fact]
        public void ServidorDriverYConexionAltaLecturaCambioYBaja()
        {
            var cs = Entorno.CatalogoNuevo();
            var db = cs.ConexionDB;
            // The password holds a non-ASCII character, and reading it back checks that it
            // round-trips.
            var srv = new Servidor(db, null, "127.0.0.1", "destino", int.Parse(Entorno.Puerto), "importador", "clave-ñ1", "");
            Assert.True(srv.Add());
            var leido = new Servidor(db);
            Assert.True(leido.GetBy("nombre", "destino"));
            Assert.Equal("clave-ñ1", leido.Password);
            int idSrv = leido.Id.Value;
            leido.Id = 40;
            // Update takes the old id so the primary key itself can change; afterwards the old id
            // is no longer found.
            Assert.True(leido.Update(idSrv));
            Assert.False(new Servidor(db).GetBy("id_servidor", idSrv));

            var tipo = new DriverTipo(db);
            Assert.True(tipo.GetBy("driver_tipo", "PostgreSQL"));
            var drv = new Driver(db, null, tipo, "PostgreSQL Unicode");
            Assert.True(drv.Add());
            var drvLeido = new Driver(db);
            Assert.True(drvLeido.GetBy("driver", "PostgreSQL Unicode"));
            Assert.Equal("PostgreSQL", drvLeido.DriverTipo.Tipo);
            int idDrv = drvLeido.Id.Value;
            drvLeido.Id = 7;
            Assert.True(drvLeido.Update(idDrv));

            // Built after both key changes, so it points at server 40 and driver 7.
            var cx = new Conexion(db, null, "origen pg", leido, drvLeido);
            Assert.True(cx.Add());
            int idCx = Convert.ToInt32(Entorno.Valor("SELECT id_conexion FROM importador.conexiones WHERE nombre = 'origen pg'"));
            var cxLeida = new Conexion(db);
            Assert.True(cxLeida.GetById(idCx));
            Assert.Equal(40, cxLeida.Servidor.Id);
            Assert.Equal(7, cxLeida.Driver.Id);
            cxLeida.Id = 90;
            Assert.True(cxLeida.Update(idCx));
            Assert.True(cxLeida.GetById(90));

            // Parameters 1, 2, 3, 5 and 4 become host, port, database, user and password, as the
            // native string shows.
            Assert.True(cxLeida.AddParametro(1, "127.0.0.1"));
            Assert.True(cxLeida.AddParametro(2, "5432"));
            Assert.True(cxLeida.AddParametro(3, "origen"));
            Assert.True(cxLeida.AddParametro(5, "importador"));
            Assert.True(cxLeida.AddParametro(4, "secreta"));
            // The password parameter is not stored as given: exactly one of its rows differs from
            // the plain value.
            Assert.Equal(1L, Convert.ToInt64(Entorno.Valor("SELECT COUNT(*) FROM importador.conexiones_parametros_valores WHERE id_parametro = 4 AND valor <> 'secreta'")));
            // Adding an existing parameter replaces it, so the count stays at five.
            Assert.True(cxLeida.AddParametro(4, "pässwörd"));
            Assert.Equal(5, cxLeida.GetAllParametrosValores().Rows.Count);

            string odbc = cxLeida.getCadenaConexionODBC();
            Assert.StartsWith("Driver={PostgreSQL Unicode};", odbc);
            Assert.Contains("PWD=pässwörd;", odbc);
            Assert.Contains("SERVER=127.0.0.1;", odbc);
            Assert.Equal("Host=127.0.0.1;Port=5432;Database=origen;Username=importador;Password=pässwörd;",
                cxLeida.getCadenaConexionNativa(ConectorNativo.Proveedor.PostgreSql));
            // The ODBC provider has no native string and gets null.
            Assert.Null(cxLeida.getCadenaConexionNativa(ConectorNativo.Proveedor.Odbc));
            // Una clave con ';' se lee entera y no corta la cadena.
            Assert.True(cxLeida.AddParametro(4, "clave;1"));
            var nativa = new Npgsql.NpgsqlConnectionStringBuilder(cxLeida.getCadenaConexionNativa(ConectorNativo.Proveedor.PostgreSql));
            Assert.Equal(("clave;1", "importador"), (nativa.Password, nativa.Username));
            // ODBC wraps the value in braces so the semicolon stays inside it.
            Assert.Contains(";PWD={clave;1};", cxLeida.getCadenaConexionODBC());

            string destino = cxLeida.getCadenaConexionDestino();
            // The destination string uses the server's own password and lower-case keys, not the
            // connection's parameters.
            Assert.Contains("pwd=clave-ñ1;", destino);
            Assert.Contains("server=127.0.0.1;", destino);

            Assert.True(cxLeida.DeleteParametro(4));
            // Without parameter 4 the ODBC string carries no PWD entry.
            Assert.DoesNotContain("PWD=", cxLeida.getCadenaConexionODBC());
            foreach (int p in new[] { 1, 2, 3, 5 }) Assert.True(cxLeida.DeleteParametro(p));
            // Records are removed in reverse order of creation: parameters, connection, driver,
            // server.
            Assert.True(cxLeida.Delete());
            Assert.True(drvLeido.Delete());
            Assert.True(leido.Delete());
            Assert.False(new Servidor(db).GetBy("id_servidor", 40));
        }
    }
}
