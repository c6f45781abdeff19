/*
 * Exercises the service pieces against the local MariaDB and PostgreSQL: the engine's start-up
 * catch-up run, the log sink and log-file sync, the nightly log purge and the self-updater.
 * Configurar mimics Main by writing appSettings and pointing the logger at a new temporary folder.
 * The logger's database sink and Importaciones.ServiceStopRequested are process-wide and must be
 * reset after use, or later tests would inherit them. Esperar polls rather than asserting, so a
 * timeout only shows in the assertions that follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using ImportadorBD.Logica;
using Xunit;

namespace ImportadorBD.Tests
{
    public class ServicioTests
    {
        /// <summary>Como Main: el appSettings del proceso (el App.config del servicio) apunta a la MariaDB local y a
        /// una carpeta de log nueva, más las claves dadas; luego ServicioConfig.Load() e ImportadorLogger.Configure.</summary>
        private static void Configurar(params string[] claveValor)
        {
            // The log folder is appended after the given pairs, so every call gets a fresh one.
            Entorno.Configurar([.. claveValor, "ServidorImportador.LogDirectory", Directory.CreateTempSubdirectory("i4_log").FullName]);
            ImportadorLogger.Configure(ServicioConfig.LogDirectory);
        }

        private static long Cuenta(string sql) => Convert.ToInt64(Entorno.Valor(sql));

        private static void Esperar(Func<bool> hecho, int segundos)
        {
            // Checks every 250 ms until the condition holds or time runs out. It never fails by
            // itself.
            for (var fin = DateTime.Now.AddSeconds(segundos); !hecho() && DateTime.Now < fin;)
                Thread.Sleep(250);
        }

        [Fact]
        public void MotorArrancaYEjecutaPorCatchUpSoloElProgramaHabilitadoDeEsteHost()
        {
            // Three source rows in the public schema.
            Entorno.SqlPg("DROP TABLE IF EXISTS i4_origen; CREATE TABLE i4_origen (id INT PRIMARY KEY, nombre VARCHAR(20)); INSERT INTO i4_origen VALUES (1,'uno'),(2,'dos'),(3,'tres')");
            Entorno.Sql("DROP DATABASE IF EXISTS i4_destino");
            int idCx = Entorno.RegistrarOrigen(Entorno.CatalogoNuevo(), "pg", "PostgreSQL", "PostgreSQL Unicode", "5432", "origen").Id.Value;

            // Modelo y volcado como lo da de alta el editor: esquema y tabla, descubrimiento de sus campos, volcado con todos.
            var cs = new ConexionServidor();
            cs.Conectar(Entorno.CadenaCentral);
            var imp = new Importaciones(cs, idCx);
            Assert.True(imp.ConectarODBC());
            ulong idTabla = cs.addTabla(cs.addEsquema(idCx, "public"), "i4_origen");
            Assert.True(imp.DescubrirCampos(new List<Importaciones.Tabla> { new Importaciones.Tabla { id_tabla = idTabla, nombre_esquema = "public", nombre_tabla = "i4_origen" } }));
            // Connections used for discovery are closed before the engine starts.
            imp.DesconectarTodo();
            Assert.True(cs.addVolcado((int)idTabla, "i4_destino", "i4_origen", null, true, false, null, null, null, null));
            int idVolcado = cs.getIdVolcadoPorTablaDestino((int)idTabla, "i4_destino", "i4_origen");
            Assert.True(cs.addAllCamposVolcado(idVolcado));

            // Intradiaria cada 1440 min (su timer normal no llega durante la prueba), nunca ejecutada: la corre el catch-up.
            Assert.True(cs.addServidor("127.0.0.1", "otro", 3306, "importador", "importador", "otra-maquina"));
            var programas = new Dictionary<string, int>();
            foreach (var (nombre, habilitado, servidor) in new[] { ("este", true, "local"), ("deshabilitado", false, "local"), ("otro host", true, "otro") })
            {
                int idServidor = Convert.ToInt32(Entorno.Valor("SELECT id_servidor FROM importador.servidores WHERE nombre = '" + servidor + "'"));
                // All three programs share the same dump; only their enabled flag and server
                // differ.
                Assert.True(cs.addPrograma(nombre, DateTime.Now.AddDays(-1), habilitado, idCx, 1, false, idServidor, false, null, null, 1440));
                programas[nombre] = Convert.ToInt32(Entorno.Valor("SELECT MAX(id_programa) FROM importador.programas"));
                Assert.True(cs.addProgramaVolcado(programas[nombre], idVolcado));
            }
            // Importación que quedó "En proceso" al parar el servicio.
            ulong huerfana = cs.CrearImportacion(idVolcado, programas["deshabilitado"]);
            Assert.True(cs.updateImportacion(huerfana, "id_estado", 2));
            cs.Desconectar();

            Configurar();
            // Disposing the engine stops it once the first execution has finished.
            using (var motor = new ImportadorMotor())
            {
                motor.Iniciar();
                Esperar(() => Cuenta("SELECT COUNT(*) FROM importador.programas_ejecuciones WHERE estado <> 'EN_PROCESO'") > 0, 60);
            }
            // Clears the sink the engine left wired, keeping later logging out of the catalogue.
            ImportadorLogger.WireDbSink(null);
            Importaciones.ServiceStopRequested = false;   // el motor parado lo deja puesto para todo el proceso

            // Three rows copied by the one program that ran.
            Assert.Equal(3L, Cuenta("SELECT COUNT(*) FROM i4_destino.i4_origen"));
            // A single OK execution, for the enabled local program. The disabled program and the
            // other host's never ran.
            Assert.Equal("OK " + programas["este"], Entorno.Valor("SELECT CONCAT(GROUP_CONCAT(estado), ' ', GROUP_CONCAT(id_programa)) FROM importador.programas_ejecuciones"));
            // The orphan moved from state 2 to 4 at start-up, and the catch-up import ended in
            // state 3.
            Assert.Equal("4 " + programas["deshabilitado"] + ",3 " + programas["este"],
                Entorno.Valor("SELECT GROUP_CONCAT(id_estado, ' ', id_programa ORDER BY id_importacion) FROM importador.importaciones"));
            // Start-up records this machine's start time in the service state table.
            Assert.Equal(1L, Cuenta("SELECT COUNT(*) FROM importador.servicios_estado WHERE host_name = '" + Environment.MachineName + "' AND fh_arranque IS NOT NULL"));
        }

        [Fact]
        public void LineaWarnLlegaUnaVezAlLogCentralPorElSinkYLaSincronizacion()
        {
            Entorno.CatalogoNuevo();
            Configurar();
            // With the sink wired, the warning goes straight to the central log, tagged directo.
            ImportadorLogDbSink.Wire(ServicioConfig.ConnectionString);
            ImportadorLogger.Warning("i4 en directo y en fichero");
            Esperar(() => Cuenta("SELECT COUNT(*) FROM importador.log_errores_servicio") > 0, 10);
            // With the sink removed, the next warning only reaches today's log file.
            ImportadorLogger.WireDbSink(null);
            ImportadorLogger.Warning("i4 solo en fichero");

            var cs = new ConexionServidor();
            cs.Conectar(Entorno.CadenaCentral);
            var sync = new ImportadorLogSync();
            // The sync reads the log file and inserts its lines, tagged with the file name.
            sync.Iniciar(cs);
            Esperar(() => Cuenta("SELECT COUNT(*) FROM importador.log_errores_servicio WHERE mensaje = 'i4 solo en fichero'") > 0, 10);
            sync.Dispose();
            cs.Desconectar();

            // Only two rows: the first warning, which is also in the file, is not inserted a
            // second time by the sync.
            Assert.Equal("directo;servicio_" + DateTime.Now.ToString("yyyyMMdd") + ".log",
                Entorno.Valor("SELECT GROUP_CONCAT(archivo_log ORDER BY id_log_error SEPARATOR ';') FROM importador.log_errores_servicio"));
        }

        [Fact]
        public void PurgaNocturnaSoloLaReclamaElPrimeroYBorraLoDeMasDeTresMeses()
        {
            Entorno.CatalogoNuevo();
            // One entry four months old and one two months old.
            Entorno.Sql("INSERT INTO importador.log_errores_servicio (host_name, nivel, mensaje, thread_id, archivo_log, linea_hash, fh_evento) VALUES " +
                "('h','WARN','viejo',1,'directo','a',NOW() - INTERVAL 4 MONTH), ('h','WARN','reciente',1,'directo','b',NOW() - INTERVAL 2 MONTH)");
            var cs = new ConexionServidor();
            cs.Conectar(Entorno.CadenaCentral);
            // The first claim succeeds, and a second claim by another host is refused.
            Assert.True(cs.ReclamarPurgaLog("h1"));
            Assert.False(cs.ReclamarPurgaLog("h2"));
            // Deletes entries older than three months, which here is one row.
            Assert.Equal(1, cs.PurgarLogErroresMeses(3));
            cs.Desconectar();
            Assert.Equal("reciente", Entorno.Valor("SELECT GROUP_CONCAT(mensaje) FROM importador.log_errores_servicio"));
        }

        [Fact]
        public void AutoActualizadorPreparaElPaqueteSoloSiTraeVersionMasNueva()
        {
            // The package versions are set relative to the running entry assembly's file version.
            var actual = Version.Parse(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion);
            // Binds port 0 to get a free port from the system, then releases it for HttpListener.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            byte[] zip = null;
            using var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            http.Start();
            // Serves exactly two requests, one per loop iteration, each with the zip current at
            // request time. The Wait at the end fails if fewer arrive.
            var servidor = Task.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                    using (var r = http.GetContext().Response)
                        r.OutputStream.Write(zip);
            });
            Configurar("ServidorImportador.ServicioPackageUrl", "http://127.0.0.1:" + puerto + "/Servicio.zip");

            // One package with the next major version, which must be staged, and one with the same
            // version, which must not.
            foreach (var (version, nueva) in new[] { (new Version(actual.Major + 1, 0, 0, 0), true), (actual, false) })
            {
                zip = Paquete(version);
                // staging is null when no newer version is found; otherwise it points at a folder
                // holding the unpacked exe.
                Assert.Equal(nueva, new ServicioAutoActualizador().HayVersionNueva(out string staging));
                Assert.Equal(nueva, staging != null && File.Exists(Path.Combine(staging, "ImportadorBD.Servicio.exe")));
                // Removes the staging folder so the next iteration starts clean.
                if (staging != null) Directory.Delete(staging, true);
            }
            Assert.True(servidor.Wait(5000));
        }

        /// <summary>Zip del paquete: un ImportadorBD.Servicio.exe con esa versión de fichero y su .config.</summary>
        private static byte[] Paquete(Version version)
        {
            var dir = Directory.CreateTempSubdirectory("i4_paquete").FullName;
            // An empty assembly carrying only an AssemblyFileVersion attribute set to the given
            // version.
            var ensamblado = new PersistedAssemblyBuilder(new AssemblyName("ImportadorBD.Servicio"), typeof(object).Assembly,
                new[] { new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version.ToString() }) });
            ensamblado.DefineDynamicModule("ImportadorBD.Servicio");
            ensamblado.Save(Path.Combine(dir, "ImportadorBD.Servicio.exe"));
            File.WriteAllText(Path.Combine(dir, "ImportadorBD.Servicio.dll.config"), "<configuration />");
            // The zip is built next to the folder rather than inside it, so it can't include
            // itself. Both are deleted once its bytes are read.
            ZipFile.CreateFromDirectory(dir, dir + ".zip");
            var bytes = File.ReadAllBytes(dir + ".zip");
            Directory.Delete(dir, true);
            File.Delete(dir + ".zip");
            return bytes;
        }
    }
}
