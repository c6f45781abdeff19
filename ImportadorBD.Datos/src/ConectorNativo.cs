using System;

namespace ImportadorBD.Datos
{
    /// <summary>
    /// Despacho por DBMS para la conexión a la origen: cliente ADO.NET nativo
    /// cuando lo hay, ODBC en el resto.
    ///   SQL Server -> System.Data.SqlClient      (sin "Legacy: DBNETLIB" ni SNAC)
    ///   PostgreSQL -> Npgsql                     (protocolo nativo, sin psqlODBC)
    ///   resto      -> ODBC
    /// </summary>
    public static class ConectorNativo
    {
        public enum Proveedor { Odbc, SqlServer, PostgreSql }

        public static Proveedor Seleccionar(string tipoDriver)
        {
            var t = (tipoDriver ?? "").Trim().ToLowerInvariant();
            // Only these exact names, after trimming and lowercasing, pick a native client; any
            // other name falls back to ODBC.
            if (t == "sql server" || t == "sqlserver") return Proveedor.SqlServer;
            if (t == "postgresql" || t == "postgres") return Proveedor.PostgreSql;
            return Proveedor.Odbc;
        }

        public static bool NativoDisponible(string tipoDriver)
        {
            // Every type that Seleccionar gives a native client for: SQL Server and PostgreSQL.
            return Seleccionar(tipoDriver) != Proveedor.Odbc;
        }

        /// <summary>Cadena nativa equivalente a los parámetros de conexión.</summary>
        public static string CadenaNativa(Proveedor p, string server,
            string port, string database, string uid, string pwd)
        {
            server = (server ?? "").Trim();
            port = (port ?? "").Trim();
            database = (database ?? "").Trim();
            uid = uid ?? ""; pwd = pwd ?? "";

            switch (p)
            {
                case Proveedor.SqlServer:
                    // SqlClient takes the port after a comma in the server value, e.g. "db01" and
                    // "1433" become "db01,1433".
                    var srv = string.IsNullOrEmpty(port) ? server : server + "," + port;
                    return "Server=" + Valor(srv) + ";Database=" + Valor(database) +
                           ";User ID=" + Valor(uid) + ";Password=" + Valor(pwd) +
                           ";TrustServerCertificate=False;Encrypt=True" +
                           ";MultipleActiveResultSets=True;";
                case Proveedor.PostgreSql:
                    return "Host=" + Valor(server) + ";" +
                           (string.IsNullOrEmpty(port) ? "" : "Port=" + Valor(port) + ";") +
                           "Database=" + Valor(database) + ";Username=" + Valor(uid) +
                           ";Password=" + Valor(pwd) + ";";
            }
            // Returned for Odbc: there is no native string for that provider.
            return null;
        }

        /// <summary>The value as a connection string reads it back: quoted when it holds ';',
        /// quotes or spaces at its ends, as is.</summary>
        static string Valor(string v)
        {
            var sb = new System.Text.StringBuilder();
            System.Data.Common.DbConnectionStringBuilder.AppendKeyValuePair(sb, "k", v);
            return sb.ToString(2, sb.Length - 2);
        }
    }
}
