using System;
using System.Configuration;
using System.Data;
using ImportadorBD.Datos;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportadorBD.Tests
{
    /// <summary>Servidores locales que arranca .ci/servidores.sh (MariaDB y PostgreSQL en 127.0.0.1).</summary>
    public static class Entorno
    {
        public static readonly string Puerto = Environment.GetEnvironmentVariable("IMPORTADOR_MARIADB_PORT") ?? "3306";
        public const string Usuario = "importador", Clave = "importador";
        public static string CadenaCentral => "server=127.0.0.1;port=" + Puerto + ";database=importador;uid=importador;password=importador;SslMode=none;AllowLoadLocalInfile=true";
        public static string CadenaPg => "Host=127.0.0.1;Port=5432;Database=origen;Username=importador;Password=importador";

        /// <summary>Ejecuta SQL directo en MariaDB (sin base de datos por defecto).</summary>
        public static void Sql(string sql)
        {
            using var c = new MySqlConnection("server=127.0.0.1;port=" + Puerto + ";uid=importador;password=importador;SslMode=none;AllowUserVariables=true");
            c.Open();
            using var cmd = new MySqlCommand(sql, c);
            cmd.ExecuteNonQuery();
        }

        public static object Valor(string sql)
        {
            using var c = new MySqlConnection("server=127.0.0.1;port=" + Puerto + ";uid=importador;password=importador;SslMode=none");
            c.Open();
            using var cmd = new MySqlCommand(sql, c);
            return cmd.ExecuteScalar();
        }

        /// <summary>Catálogo `importador` vacío y recién creado con el recurso del esquema.</summary>
        public static ConexionServidor CatalogoNuevo()
        {
            Sql("DROP DATABASE IF EXISTS importador; CREATE DATABASE importador");
            var cs = new ConexionServidor(CadenaCentral);
            Assert.Equal("", cs.AsegurarEsquemaTrabajo());
            return cs;
        }

        /// <summary>
        /// Da de alta el servidor destino (esta MariaDB, con host_name = esta máquina), el driver ODBC
        /// y una conexión de origen con SERVER, PORT, DATABASE, UID y PWD.
        /// tipo "PostgreSQL" + "PostgreSQL Unicode", o "MySQL" + "MariaDB Unicode".
        /// </summary>
        public static Conexion RegistrarOrigen(ConexionServidor cs, string nombre, string tipo, string driver, string puerto, string baseDatos)
        {
            var srv = new Servidor(cs.ConexionDB);
            if (!srv.GetBy("nombre", "local"))
            {
                Assert.True(new Servidor(cs.ConexionDB, null, "127.0.0.1", "local", int.Parse(Puerto), Usuario, Clave, Environment.MachineName).Add());
                Assert.True(srv.GetBy("nombre", "local"));
            }
            var drv = new Driver(cs.ConexionDB);
            if (!drv.GetBy("driver", driver))
            {
                var dt = new DriverTipo(cs.ConexionDB);
                Assert.True(dt.GetBy("driver_tipo", tipo));
                Assert.True(new Driver(cs.ConexionDB, null, dt, driver).Add());
                Assert.True(drv.GetBy("driver", driver));
            }
            var cx = new Conexion(cs.ConexionDB, null, nombre, srv, drv);
            Assert.True(cx.Add());
            cx.GetById(Convert.ToInt32(Valor("SELECT MAX(id_conexion) FROM importador.conexiones")));
            cx.AddParametro(1, "127.0.0.1");
            cx.AddParametro(2, puerto);
            cx.AddParametro(3, baseDatos);
            cx.AddParametro(5, Usuario);
            cx.AddParametro(4, Clave);
            return cx;
        }

        /// <summary>
        /// appSettings del proceso como el App.config del servicio: ConnectionString a esta MariaDB más las
        /// claves dadas (clave, valor, ...); luego ServicioConfig.Load().
        /// </summary>
        public static void Configurar(params string[] claveValor)
        {
            var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            claveValor = [.. claveValor, "ServidorImportador.ConnectionString", CadenaCentral];
            for (int i = 0; i < claveValor.Length; i += 2)
            {
                cfg.AppSettings.Settings.Remove(claveValor[i]);
                cfg.AppSettings.Settings.Add(claveValor[i], claveValor[i + 1]);
            }
            cfg.Save();
            ConfigurationManager.RefreshSection("appSettings");
            ImportadorBD.Logica.ServicioConfig.Load();
        }

        /// <summary>Ejecuta SQL en la base `origen` de PostgreSQL.</summary>
        public static void SqlPg(string sql)
        {
            using var c = new Npgsql.NpgsqlConnection(CadenaPg);
            c.Open();
            using var cmd = new Npgsql.NpgsqlCommand(sql, c);
            cmd.ExecuteNonQuery();
        }
    }
}
