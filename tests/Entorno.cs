using System;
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
    }
}
