/*
 * Stores, reads and purges rows of the log_errores_servicio table through the shared ConexionDB,
 * using MySQL-style SQL. Inserting a row needs the version_app column, which
 * AsegurarColumnaVersionLog adds when it is missing. Purging is coordinated across hosts:
 * ReclamarPurgaLog returns true only to the first caller of each server day, marking that host as
 * the one to purge, and PurgarLogErroresMeses does the deletion. The viewer query and the bulk
 * delete share WhereLogErrores, which adds its conditions and their parameters to the same
 * command. Failures come back as sentinel results (-1, false or an empty DataTable) rather than as
 * exceptions.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;

namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {
        /// <summary>
        /// Plain data holder with public fields and no behaviour.
        /// </summary>
        public class TablaBulk
        {
            public string Nombre;
            public string EsquemaSql;
            public bool EsVista;
        }
        /// <summary>
        /// Status codes are public static int fields rather than constants, so they can be
        /// reassigned and can't be used as case labels in a switch.
        /// </summary>
        public static class Estados
        {
            public static int NoIniciado = 1;
            public static int EnProceso = 2;
            public static int Correcto = 3;
            public static int Error = 4;
            public static int Cancelado = 5;
            public static int FalloProcedimiento = 7;
        }

        /// <summary>Elimina de log_errores_servicio los mensajes más antiguos que <paramref name="meses"/> meses. Devuelve filas eliminadas.</summary>
        public int PurgarLogErroresMeses(int meses)
        {
            // The month count is bound as an integer parameter. With meses = 3, every row whose
            // fh_evento is more than three months before the server's NOW() is removed; with 0,
            // every event older than now is removed.
            var cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "DELETE FROM log_errores_servicio WHERE fh_evento < NOW() - INTERVAL @m MONTH";
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@m";
            p.DbType = System.Data.DbType.Int32;
            p.Value = meses;
            cmd.Parameters.Add(p);
            try
            {
                return this.ConexionDB.ExecuteNonQuery(cmd, false);
            }
            catch (Exception ex)
            {
                ImportadorBD.Datos.DatosTrace.Error("PurgarLogErroresMeses", ex);
                // -1 keeps a failure distinguishable from a purge that deleted 0 rows; the
                // exception is traced, not rethrown.
                return -1;
            }
        }

        /// <summary>Intenta reclamar hoy: 1ª vez del día → true (este host purga). Resto → false (purga ya hecha).</summary>
        public bool ReclamarPurgaLog(string host)
        {
            // The table is created on demand. A failure here is only traced, and execution goes on
            // to the INSERT, which can still succeed if the table already exists.
            try
            {
                var ddl = this.ConexionDB.CreateCommand();
                // fecha is the primary key, so the table can hold at most one claim per date.
                ddl.CommandText = "CREATE TABLE IF NOT EXISTS log_purga_estado (fecha DATE NOT NULL PRIMARY KEY, host_name VARCHAR(128) NULL, fh_ejecucion DATETIME NULL)";
                this.ConexionDB.ExecuteNonQuery(ddl, false);
            }
            catch (Exception ex) { ImportadorBD.Datos.DatosTrace.Error("ReclamarPurgaLog (create)", ex); }

            var cmd = this.ConexionDB.CreateCommand();
            // INSERT IGNORE turns the duplicate-key clash of a second claim on the same CURDATE()
            // into 0 affected rows instead of an error, so only one insert per date can succeed
            // whichever host runs it.
            cmd.CommandText = "INSERT IGNORE INTO log_purga_estado (fecha, host_name, fh_ejecucion) VALUES (CURDATE(), @h, NOW())";
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@h";
            p.DbType = System.Data.DbType.String;
            // A null host is stored as an empty string, and the claim still counts.
            p.Value = host ?? "";
            cmd.Parameters.Add(p);
            try
            {
                int afectadas = this.ConexionDB.ExecuteNonQuery(cmd, false);
                return afectadas > 0; // 1 = era del día (este host reclama) ; 0 = ya reclamada
            }
            catch (Exception ex)
            {
                ImportadorBD.Datos.DatosTrace.Error("ReclamarPurgaLog (insert)", ex);
                // Any error yields false, so when the database fails every host skips the purge
                // rather than more than one host purging.
                return false;
            }
        }

        private static int _colsMonitor = -1;
        /// <summary>
        /// Adds version_app after fh_subida only when it is absent, so repeated calls are harmless.
        /// Every error is swallowed without tracing and reported only as false.
        /// </summary>
        public bool AsegurarColumnaVersionLog()
        {
            try
            {
                var dc = this.ConexionDB.CreateCommand();
                dc.CommandText = "ALTER TABLE log_errores_servicio ADD COLUMN IF NOT EXISTS version_app VARCHAR(32) NULL AFTER fh_subida";
                this.ConexionDB.ExecuteNonQuery(dc, false);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The statement names version_app, so it returns false on a table without that column
        /// until AsegurarColumnaVersionLog has run. Null strings become empty strings, except
        /// excepcion and a null or empty versionApp, which are stored as NULL. INSERT IGNORE drops
        /// a row that clashes with any unique key of the table without raising an error, and true
        /// is still returned for it.
        /// </summary>
        public bool InsertarLogErrorServicio(string hostName, string nivel, string mensaje, string excepcion, int threadId, string archivoLog, string lineaHash, DateTime fhEvento, string versionApp = null)
        {
            var cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "INSERT IGNORE INTO log_errores_servicio (host_name, nivel, mensaje, excepcion, thread_id, archivo_log, linea_hash, fh_evento, version_app) VALUES (@host_name, @nivel, @mensaje, @excepcion, @thread_id, @archivo_log, @linea_hash, @fh_evento, @version_app)";
            ConexionDB.addParameter("@host_name", hostName ?? string.Empty, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@nivel", nivel ?? string.Empty, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@mensaje", mensaje ?? string.Empty, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@excepcion", (object)excepcion ?? System.DBNull.Value, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@thread_id", threadId, System.Data.DbType.Int32, ref cmd);
            ConexionDB.addParameter("@archivo_log", archivoLog ?? string.Empty, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@linea_hash", lineaHash ?? string.Empty, System.Data.DbType.String, ref cmd);
            ConexionDB.addParameter("@fh_evento", fhEvento, System.Data.DbType.DateTime, ref cmd);
            ConexionDB.addParameter("@version_app", (!string.IsNullOrEmpty(versionApp) ? (object)versionApp : DBNull.Value), System.Data.DbType.String, ref cmd); // nullable
            try
            {
                this.ConexionDB.ExecuteNonQuery(cmd, false);
                return true;
            }
            catch (Exception)
            {
                // Errors are neither traced nor rethrown here, so false is the only signal.
                return false;
            }
        }

        /// <summary>
        /// Visor del log de errores del servicio: filtra por nivel y host (vacío o "TODOS" = todos) y por
        /// texto en mensaje o excepción, lo más reciente primero y como mucho <paramref name="limite"/> filas.
        /// Con <paramref name="agrupar"/> junta los mensajes iguales con sus veces y la última vez.
        /// </summary>
        public DataTable getLogErrores(string nivel, string texto, bool agrupar, int limite, string host)
        {
            var cmd = this.ConexionDB.CreateCommand();
            string wherePart = WhereLogErrores(nivel, host, texto, ref cmd);
            // Grouped mode keys only on nivel and mensaje, so identical messages from different
            // hosts or versions merge into one row with their total count and latest time. The
            // backticked aliases become the column headers of the returned table.
            cmd.CommandText = agrupar
                ? "SELECT nivel AS `Nivel`, mensaje AS `Mensaje`, COUNT(*) AS `Veces`, MAX(fh_evento) AS `Última vez` " +
                  "FROM log_errores_servicio" + wherePart + " GROUP BY nivel, mensaje ORDER BY MAX(fh_evento) DESC LIMIT @limite"
                : "SELECT fh_evento AS `Fecha`, host_name AS `Host`, nivel AS `Nivel`, mensaje AS `Mensaje`, excepcion AS `Excepción`, " +
                  "version_app AS `Versión`, archivo_log AS `Archivo` " +
                  "FROM log_errores_servicio" + wherePart + " ORDER BY fh_evento DESC LIMIT @limite";
            ConexionDB.addParameter("@limite", limite, DbType.Int32, ref cmd);
            try
            {
                return this.ConexionDB.ExecuteDataTable(cmd);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getLogErrores", ex);
                // On failure an empty table with no columns is returned, so callers see no rows
                // instead of an exception.
                return new DataTable();
            }
        }

        /// <summary>Hosts distintos que tienen líneas en log_errores_servicio.</summary>
        public DataTable getHostsLog()
        {
            var cmd = this.ConexionDB.CreateCommand();
            // Rows written by InsertarLogErrorServicio with a null hostName were stored as an
            // empty string and show up here as an empty entry.
            cmd.CommandText = "SELECT DISTINCT host_name FROM log_errores_servicio ORDER BY host_name";
            try
            {
                return this.ConexionDB.ExecuteDataTable(cmd);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getHostsLog", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Borra las líneas del ámbito: un nivel (WARN, ERROR...) o todas con vacío o "TODOS"; con
        /// <paramref name="host"/> solo las de ese host. Devuelve filas borradas, o -1 si falla.
        /// </summary>
        public int borrarLogErrores(string ambito, string host)
        {
            var cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "DELETE FROM log_errores_servicio" + WhereLogErrores(ambito, host, null, ref cmd);
            try
            {
                return this.ConexionDB.ExecuteNonQuery(cmd, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("borrarLogErrores", ex);
                return -1;
            }
        }

        /// <summary>
        /// WHERE de log_errores_servicio por nivel y host (vacío o "TODOS" = todos) y texto en mensaje
        /// o excepción; añade sus parámetros al comando. "" si no hay filtro.
        /// </summary>
        private static string WhereLogErrores(string nivel, string host, string texto, ref DbCommand cmd)
        {
            // Conditions are collected and joined with AND, so any combination of the three
            // filters works, and each parameter is added only together with its condition.
            System.Collections.Generic.List<string> where_parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(nivel) && nivel.ToUpperInvariant() != "TODOS")
            {
                where_parts.Add("nivel = @nivel");
                ConexionDB.addParameter("@nivel", nivel, DbType.String, ref cmd);
            }
            if (!string.IsNullOrEmpty(host) && host.ToUpperInvariant() != "TODOS")
            {
                where_parts.Add("host_name = @host");
                ConexionDB.addParameter("@host", host, DbType.String, ref cmd);
            }
            if (!string.IsNullOrEmpty(texto))
            {
                where_parts.Add("(mensaje LIKE @texto OR excepcion LIKE @texto)");
                // The text is wrapped in % for a substring match. Any % or _ in the user's text is
                // not escaped and acts as a LIKE wildcard.
                ConexionDB.addParameter("@texto", "%" + texto + "%", DbType.String, ref cmd);
            }
            return where_parts.Count > 0 ? " WHERE " + string.Join(" AND ", where_parts) : "";
        }
    }
}
