/*
 * Holds process-wide settings read from appSettings, each with a fallback value, and pushes the
 * command timeout and the PRE/PROD flag into ConexionDB. Load must run first, because it stores
 * the PROD connection string. UsarEntornoPre later either restores that string or derives the PRE
 * string from it. PrepararLogApp fills in only the logging and timeout values, so logging can work
 * before Load runs.
 */
using ImportadorBD.Datos;
using System;
using System.Configuration;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Configuracion del servidor central cargada desde App.config.
    /// </summary>
    public static class ServicioConfig
    {
        /// <summary>
        /// Used only when ServidorImportador.ConnectionString is missing or blank.
        /// </summary>
        private const string DefaultConnectionString =
            "server=203.0.113.10;database=importador;uid=importador;password=<password>;port=23306;SslMode=none";

        /// <summary>
        /// The active connection string, which UsarEntornoPre replaces.
        /// </summary>
        public static string ConnectionString { get; private set; }
        /// <summary>
        /// Copy of the PROD string taken by Load and restored when PRE is switched off.
        /// </summary>
        public static string ConnectionStringProd { get; private set; }
        /// <summary>Indica si la configuracion activa es la del entorno PRE.</summary>
        public static bool EsPre { get; private set; }
        public static int CommandTimeoutSeconds { get; private set; }
        public static int ReloadProgramsMinutes { get; private set; }
        public static int InitRetrySeconds { get; private set; }
        public static string LogDirectory { get; private set; }
        public static bool AutoUpdateEnabled { get; private set; }
        public static int UpdateCheckHours { get; private set; }
        public static string ServicioPackageUrl { get; private set; }
        public static bool LogSyncEnabled { get; private set; }
        public static int LogSyncMinutes { get; private set; }

        public static void Load()
        {
            ConnectionString = GetAppSetting(
                "ServidorImportador.ConnectionString",
                DefaultConnectionString);

            // Integer settings fall back when missing, non-numeric, zero or negative; for example,
            // a value of "0" gives 600.
            CommandTimeoutSeconds = GetAppSettingInt(
                "ServidorImportador.CommandTimeoutSeconds",
                600);
            ReloadProgramsMinutes = GetAppSettingInt(
                "ServidorImportador.ReloadProgramsMinutes",
                15);
            InitRetrySeconds = GetAppSettingInt(
                "ServidorImportador.InitRetrySeconds",
                60);
            LogDirectory = GetAppSetting(
                "ServidorImportador.LogDirectory",
                @"C:\BBDD_Sync\logs");
            AutoUpdateEnabled = GetAppSettingBool(
                "ServidorImportador.AutoUpdateEnabled",
                true);
            UpdateCheckHours = GetAppSettingInt(
                "ServidorImportador.UpdateCheckHours",
                6);
            ServicioPackageUrl = GetAppSetting(
                "ServidorImportador.ServicioPackageUrl",
                "https://deploy.example/bbdd_sync/Servicio.zip");
            LogSyncEnabled = GetAppSettingBool(
                "ServidorImportador.LogSyncEnabled",
                true);
            LogSyncMinutes = GetAppSettingInt(
                "ServidorImportador.LogSyncMinutes",
                30);

            // Load always leaves the PROD environment active, even if PRE was selected before.
            ConexionDB.CommandTimeoutSeconds = CommandTimeoutSeconds;
            ConnectionStringProd = ConnectionString;
            EsPre = false;
            ConexionDB.EntornoPre = false;
        }

        /// <summary>
        /// Prepara el log de la aplicación sin haber llegado a ejecutar <see cref="Load"/> todavía.
        /// </summary>
        public static void PrepararLogApp(string logDir)
        {
            // A blank argument keeps the current LogDirectory, which is null before Load.
            if (!string.IsNullOrWhiteSpace(logDir))
                LogDirectory = logDir;
            LogSyncEnabled = true;
            // Before Load these properties are 0, so this gives 15 minutes and 600 s; a later Load
            // overwrites them from the config file.
            if (LogSyncMinutes <= 0)
                LogSyncMinutes = 15;
            if (CommandTimeoutSeconds <= 0)
                CommandTimeoutSeconds = 600;
            ConexionDB.CommandTimeoutSeconds = CommandTimeoutSeconds;
        }

        /// <summary>Conmuta la configuracion activa entre PROD y PRE.</summary>
        public static void UsarEntornoPre(bool pre)
        {
            EsPre = pre;
            if (pre)
            {
                // An explicit PRE connection string wins; otherwise the PRE string is derived from
                // the PROD string by changing its port.
                string cs = GetAppSetting("ServidorImportador.ConnectionStringPre", "");
                if (string.IsNullOrWhiteSpace(cs))
                {
                    int puertoPre = GetAppSettingInt("ServidorImportador.PuertoPre", 41306);
                    // Replaces every "port=N" case-insensitively, allowing spaces around "=":
                    // "...;port = 1234;..." becomes "...;port=41306;..." with the default. With no
                    // port key, PRE equals PROD; if Load has not run, ConnectionStringProd is null
                    // and Regex.Replace throws.
                    cs = System.Text.RegularExpressions.Regex.Replace(
                        ConnectionStringProd, @"port\s*=\s*\d+", "port=" + puertoPre,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
                ConnectionString = cs;
            }
            else
            {
                ConnectionString = ConnectionStringProd;
            }
            ConexionDB.EntornoPre = pre;
        }

        private static string GetAppSetting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            // A blank value returns the default; any other value is returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
        }

        private static int GetAppSettingInt(string key, int defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            int parsed;
            // TryParse fails on null, so a missing key also falls back to the default.
            if (int.TryParse(value, out parsed) && parsed > 0)
                return parsed;
            return defaultValue;
        }

        private static bool GetAppSettingBool(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;
            bool parsed;
            // bool.TryParse accepts only "true" or "false" in any case; values such as "1" or
            // "yes" give the default.
            if (bool.TryParse(value, out parsed))
                return parsed;
            return defaultValue;
        }
    }
}
