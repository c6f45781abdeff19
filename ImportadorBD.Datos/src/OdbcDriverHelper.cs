using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ImportadorBD.Datos
{
    /// <summary>
    /// Descubre y valida los drivers ODBC del nombre que vengan en una cadena
    /// antes de intentar la conexión. "Legacy" = soporta ODBC pero no es el
    /// recomendado para SQL Server 2019/2022 (LEGACY DBNETLIB, sin TLS 1.2).
    /// </summary>
    public static class OdbcDriverHelper
    {
        /// <summary>
        /// All fields default to not installed, not legacy, with empty version and note; an empty
        /// or blank name returns this unchanged.
        /// </summary>
        public class OdbcDriverInfo
        {
            public bool Instalado = false;
            public bool Legacy = false;       // soportado, pero recomendado migrar
            public string Version = "";       // FileVersion del ejecutable del driver
            public string Nota = "";
        }

        /// <summary>Drivers registrados como instalados (nombres exactos).</summary>
        public static HashSet<string> DriversInstalados()
        {
            // Case-insensitive set, so a name typed with different casing still matches the
            // registry entry.
            var nombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Both the native and the WOW6432Node views are read so drivers of either bitness are
            // listed; a name present in both is kept once.
            string[] rutas =
            {
                @"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers",            // 64-bit
                @"SOFTWARE\WOW6432Node\ODBC\ODBCINST.INI\ODBC Drivers" // 32-bit
            };
            foreach (var ruta in rutas)
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(ruta))
                    {
                        // A missing key is normal when no drivers of that bitness exist, and is
                        // skipped.
                        if (k == null) continue;
                        foreach (var n in k.GetValueNames())
                            if (!string.IsNullOrWhiteSpace(n)) nombres.Add(n.Trim());
                    }
                }
                catch { /* sin permisos para leer esta hive */ }
            }
            return nombres;
        }

        public static OdbcDriverInfo InfoDeDriver(string nombre)
        {
            var info = new OdbcDriverInfo();
            if (string.IsNullOrWhiteSpace(nombre)) return info;
            // Braces are stripped so "{SQL Server}" and "SQL Server" resolve to the same registry
            // key.
            var limpio = nombre.Trim().Trim('{', '}');

            info.Instalado = DriversInstalados().Contains(limpio);

            // Driver= apunta al .dll/.exe: de ahí sacamos la versión real.
            string[] rutas =
            {
                @"SOFTWARE\ODBC\ODBCINST.INI\",
                @"SOFTWARE\WOW6432Node\ODBC\ODBCINST.INI\"
            };
            foreach (var ruta in rutas)
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(ruta + limpio))
                    {
                        if (k == null) continue;
                        var dllPath = k.GetValue("Driver") as string;
                        if (!string.IsNullOrEmpty(dllPath) && File.Exists(dllPath))
                        {
                            // FileVersion may be null, so it is stored as an empty string to keep
                            // the fallback check below working.
                            try { info.Version = FileVersionInfo.GetVersionInfo(dllPath).FileVersion ?? ""; }
                            catch { }
                        }
                        // When no file version can be read, the ODBC version declared in the
                        // registry is used instead, with an "ODBCVer " prefix.
                        if (string.IsNullOrEmpty(info.Version))
                        {
                            var ver = k.GetValue("DriverODBCVer") as string;
                            if (!string.IsNullOrEmpty(ver)) info.Version = "ODBCVer " + ver;
                        }
                        // The first view that yields a version wins; the second view is only read
                        // when the first gives nothing.
                        if (!string.IsNullOrEmpty(info.Version)) break;
                    }
                }
                catch { }
            }

            var lower = limpio.ToLowerInvariant();
            // The legacy checks come before the installed check, so an installed legacy driver is
            // reported as legacy, never as "OK".
            if (lower == "sql server")
            {
                info.Legacy = true;
                info.Nota = "LEGACY (DBNETLIB, sin TLS1.2). Instala 'ODBC Driver 18 for SQL Server'.";
            }
            else if (lower.Contains("native client"))
            {
                info.Legacy = true;
                info.Nota = "Obsoleto (SNAC deprecado). Migra a 'ODBC Driver 18 for SQL Server'.";
            }
            else if (!info.Instalado)
            {
                var url = PaginaDescarga(limpio);
                info.Nota = "NO instalado en este equipo." + (url != null ? " Descarga: " + url : "");
            }
            else
            {
                info.Nota = "OK";
            }
            return info;
        }

        /// <summary>
        /// true si el driver está instalado (o si 'driver' viene vacío: nada que
        /// comprobar). Evita la conexión cuando falta el registro.
        /// </summary>
        public static bool EstaInstalado(string driver)
        {
            // An empty driver name means there is nothing to check, so it counts as installed and
            // the connection is not blocked.
            if (string.IsNullOrWhiteSpace(driver)) return true;
            return DriversInstalados()
                .Contains(driver.Trim().Trim('{', '}'));
        }

        /// <summary>Extrae el nombre en "Driver={...}" de una cadena ODBC.</summary>
        public static string ExtraerDriver(string cadenaOdbc)
        {
            if (string.IsNullOrEmpty(cadenaOdbc)) return "";
            // The braces are optional and the name stops at ';' or '}'; for example
            // "Driver={PostgreSQL Unicode};Server=x" yields "PostgreSQL Unicode".
            var m = Regex.Match(cadenaOdbc, @"Driver\s*=\s*\{?([^;}]+)\}?",
                RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        /// <summary>URL de última versión por motor para guiar la descarga.</summary>
        public static string PaginaDescarga(string driver)
        {
            var d = (driver ?? "").ToLowerInvariant();
            if (d.Contains("postgres"))
                return "https://www.postgresql.org/ftp/odbc/versions/msi/";
            // "mariadb" is tested before "mysql", so a name containing both gets the MariaDB page.
            if (d.Contains("sql server"))
                return "https://learn.microsoft.com/sql/connect/odbc/download-odbc-driver-for-sql-server";
            if (d.Contains("mariadb"))
                return "https://mariadb.com/downloads/connectors/connectors-data-access/odbc-connector/";
            if (d.Contains("mysql"))
                return "https://dev.mysql.com/downloads/connector/odbc/";
            if (d.Contains("firebird"))
                return "https://www.firebirdsql.org/en/odbc-driver/";
            if (d.Contains("oracle"))
                return "https://www.oracle.com/database/technologies/releasenote-odbc-ic.html";
            return null;
        }

        /// <summary>
        /// Mensaje de aviso si el driver falta, con enlace de descarga por motor.
        /// null si está instalado o no se puede determinar.
        /// </summary>
        public static string MensajeDriverFaltante(string cadenaOdbc)
        {
            string driver = ExtraerDriver(cadenaOdbc);
            // Returns null both when no driver can be extracted and when it is installed, so
            // callers only show text when a driver is known to be missing.
            if (string.IsNullOrEmpty(driver) || EstaInstalado(driver)) return null;
            string url = PaginaDescarga(driver);
            string m = "El driver ODBC '" + driver +
                       "' no está instalado en este equipo.";
            if (!string.IsNullOrEmpty(url))
                m += "\r\nDescárgalo (última versión) e instálalo desde:\r\n" + url;
            return m;
        }
    }
}
