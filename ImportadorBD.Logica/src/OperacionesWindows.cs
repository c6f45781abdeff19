/*
 * Manages the Windows service that runs the importer, and lists the ODBC drivers installed on this
 * machine. Each instance keeps a ServiceController bound to the service and the machine name from
 * the last existeServicio call. The constructor binds the controller for the local machine, and
 * LiberarServiceController must release it before the service is deleted or rewritten. Install,
 * start, stop, restart and recovery setup never use the service API directly. Each builds a batch
 * script and passes it to EjecutarScriptElevado, which runs it with administrator rights and turns
 * its exit code and captured output into null or an error message. Installation can first download
 * a zip package into a temporary staging folder, which the script then copies into the fixed
 * install folder.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ServiceProcess;
using ImportadorBD.Datos;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;


namespace ImportadorBD.Logica
{
    public class OperacionesWindows
    {
        /// <summary>
        /// Used both for the ServiceController lookup and, quoted, in every sc command of the
        /// generated scripts, so changing it changes which service every operation acts on.
        /// </summary>
        private const string ServiceName = "BBDD_Sync";
        private const string ServiceExeFileName = "ImportadorBD.Servicio.exe";
        /// <summary>
        /// Must sit next to the exe, both in the staging folder and in the install folder, or the
        /// validation checks fail.
        /// </summary>
        private const string ServiceConfigFileName = "ImportadorBD.Servicio.dll.config";
        private const string ServiceSubfolder = "Servicio";

        /// <summary>Ruta fija de instalación del servicio.</summary>
        public const string ServicioInstallDir = @"C:\BBDD_Sync\Servicio";
        public const string ServiceNamePublic = ServiceName;
        public const string ServiceExeFileNamePublic = ServiceExeFileName;

        /// <summary>
        /// Passed to sc failure as reset= in seconds: the failure count goes back to zero after
        /// this many seconds without a failure (86400 s = 24 h).
        /// </summary>
        private const int RecoveryResetSeconds = 86400;  // 1 día
        /// <summary>
        /// The three delays are in milliseconds, as sc failure actions= expects, and
        /// AppendConfiguracionRecuperacion formats them as
        /// restart/60000/restart/120000/restart/600000.
        /// </summary>
        private const int RecoveryDelayFirstMs = 60000;  // 1.º fallo: reinicio al minuto
        private const int RecoveryDelaySecondMs = 120000; // 2.º fallo: a los 2 min
        private const int RecoveryDelaySubsequentMs = 600000; // 3.º y siguientes: cada 10 min

        /// <summary>
        /// Null when the service was not found, when the lookup failed, or after
        /// LiberarServiceController.
        /// </summary>
        public ServiceController service;
        /// <summary>
        /// Cache filled by GetSystemODBCDriverList; it stays null until that method is first
        /// called.
        /// </summary>
        private List<String> ODBCDriverList_;
        /// <summary>
        /// Set by existeServicio even when the lookup fails; instalarServicio uses it to refuse
        /// non-local installs, and configurarRecuperacionServicio re-checks against it.
        /// </summary>
        private string machine_name = "";

        public OperacionesWindows()
        {
            // An empty name makes existeServicio use this machine's name; the result is ignored,
            // so service may stay null.
            existeServicio("");
        }

        public List<String> ODBCDriverList
        {
            // Returns the cached list, which is null until GetSystemODBCDriverList has run.
            get { return ODBCDriverList_; }
        }

        /// <summary>
        /// Ruta completa del ejecutable del servicio en la ruta FIJA de despliegue (p.ej. C:\BBDD_Sync\Servicio\ImportadorBD.Servicio.exe).
        /// Esta ruta es la única que se usa como binPath del servicio Windows: deja de depender de
        /// la carpeta donde resida esta aplicación de gestión.
        /// </summary>
        public static string GetRutaEjecutableServicio()
        {
            // Built only from constants, so it never depends on the current directory or on where
            // this application is running.
            return System.IO.Path.Combine(ServicioInstallDir, ServiceExeFileName);
        }

        /// <summary>
        /// Comprueba que existen tanto el ejecutable como el .config del servicio en la ruta fija.
        /// </summary>
        public static bool ValidarArchivosServicio(out string error)
        {
            // The exe is checked first, so when both files are missing only the exe is reported.
            string rutaExe = GetRutaEjecutableServicio();
            if (!System.IO.File.Exists(rutaExe))
            {
                error = "No se encuentra el ejecutable del servicio:\r\n" + rutaExe + "\r\n\r\nUse el botón Instalar para desplegarlo.";
                return false;
            }
            string rutaCfg = System.IO.Path.Combine(ServicioInstallDir, ServiceConfigFileName);
            if (!System.IO.File.Exists(rutaCfg))
            {
                error = "No se encuentra la configuración del servicio:\r\n" + rutaCfg;
                return false;
            }
            error = null;
            return true;
        }

        /// <summary>
        /// Descarga el paquete de la carpeta Servicio desde el servidor de despliegue y lo extrae en
        /// una carpeta temporal (staging) que el llamador debe copiar a <see cref="ServicioInstallDir"/>
        /// y borrar cuando acabe. Devuelve null (con el motivo en <paramref name="error"/>) si falla.
        /// Llamar antes de elevar privilegios: el staging queda accesible por el proceso elevado.
        /// </summary>
        public static string PrepararStagingServicio(string servicioPackageUrl, out string error)
        {
            // Null, empty or whitespace-only URLs are rejected before any temporary file is
            // created.
            if (string.IsNullOrWhiteSpace(servicioPackageUrl))
            {
                error = "No se ha configurado la URL del paquete del servicio.";
                return null;
            }
            // Both names include a fresh GUID, so repeated or concurrent calls never share files
            // or pick up leftovers from an earlier run.
            string zipPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "BBDD_Sync_Servicio_" + Guid.NewGuid().ToString("N") + ".zip");
            string stagingDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "BBDD_Sync_staging_" + Guid.NewGuid().ToString("N"));
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(servicioPackageUrl, zipPath);
                }
                System.IO.Directory.CreateDirectory(stagingDir);
                // The staging folder is new and empty, so no entry in the archive clashes with an
                // existing file.
                ZipFile.ExtractToDirectory(zipPath, stagingDir);
                // Validación: el paquete ha de contener el servicio completo.
                string exeStaging = System.IO.Path.Combine(stagingDir, ServiceExeFileName);
                // Both files must be at the root of the archive; a zip that wraps them in a
                // subfolder fails here.
                if (!System.IO.File.Exists(exeStaging) || !System.IO.File.Exists(System.IO.Path.Combine(stagingDir, ServiceConfigFileName)))
                {
                    error = "El paquete del servicio descargado no contiene " + ServiceExeFileName + " (+" + ServiceConfigFileName + ").";
                    // A failed cleanup is ignored so that the caller gets the validation message.
                    try { System.IO.Directory.Delete(stagingDir, true); } catch { }
                    return null;
                }
                error = null;
                return stagingDir;
            }
            catch (Exception ex)
            {
                error = "No se pudieron descargar los archivos del servicio desde:\r\n" + servicioPackageUrl + "\r\n\r\n" + ex.Message;
                // The folder may not exist yet if the download itself failed.
                try { if (System.IO.Directory.Exists(stagingDir)) System.IO.Directory.Delete(stagingDir, true); } catch { }
                return null;
            }
            finally
            {
                // The zip is removed in every outcome; on success only the extracted staging
                // folder survives, and the caller must delete it.
                if (System.IO.File.Exists(zipPath))
                {
                    try { System.IO.File.Delete(zipPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns three strings: "Sí" or "No" for installed, then the version, then the note; a
        /// null version or note becomes an empty string.
        /// </summary>
        public String[] InfoDriverOdbc(String nombre)
        {
            OdbcDriverHelper.OdbcDriverInfo info = OdbcDriverHelper.InfoDeDriver(nombre);
            return new String[] { info.Instalado ? "Sí" : "No", info.Version ?? "", info.Nota ?? "" };
        }

        /// <summary>
        /// The registry is read only on the first call or when force_update is true; otherwise the
        /// cached list is returned.
        /// </summary>
        public List<String> GetSystemODBCDriverList(bool force_update = false)
        {
            if (ODBCDriverList_ == null || force_update == true)
            {
                List<String> drivers_ = new List<String>();
                // Walks HKLM\Software\ODBC\ODBCINST.INI\ODBC Drivers one level at a time; the
                // value names under the last key are the driver names, and a missing level leaves
                // the list empty.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software");
                if (key != null)
                {
                    // The using block disposes the parent once OpenSubKey returns, so key now
                    // holds only the child key.
                    using (RegistryKey padre = key) key = padre.OpenSubKey("ODBC");
                    if (key != null)
                    {
                        using (RegistryKey padre = key) key = padre.OpenSubKey("ODBCINST.INI");
                        if (key != null)
                        {
                            using (RegistryKey padre = key) key = padre.OpenSubKey("ODBC Drivers");
                            if (key != null)
                            {
                                foreach (String nombre_driver in key.GetValueNames())
                                {
                                    drivers_.Add(nombre_driver);
                                }
                            }
                            try { key.Close(); } catch { }
                        }
                    }
                }
                // Sorted with the default string comparer; the cache is replaced only after the
                // whole read is done.
                drivers_.Sort();
                ODBCDriverList_ = drivers_;
            }
            return ODBCDriverList;
        }

        /// <summary>Comprueba si existe el servicio y, si es así, enlaza <see cref="service"/> con él. Libera la conexión previa.</summary>
        public bool existeServicio(string machinename = "")
        {
            if (string.IsNullOrEmpty(machinename))
            {
                machinename = System.Environment.MachineName;
            }

            machine_name = machinename;

            // Releases the old controller first, so a failed lookup leaves service null rather
            // than bound to a stale handle.
            LiberarServiceController();

            try
            {
                // GetServices returns a controller for every service; all of them are disposed in
                // the finally block, and only a fresh controller for the matching name is kept.
                ServiceController[] scServices = ServiceController.GetServices(machinename);
                bool existe;
                try
                {
                    // The service name is matched case-insensitively.
                    existe = scServices.Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
                }
                finally
                {
                    foreach (ServiceController sc in scServices)
                    {
                        try { sc.Dispose(); } catch { }
                    }
                }

                if (existe)
                {
                    service = new ServiceController(ServiceName, machinename);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Any failure, such as an unreachable machine or denied access, is reported as not
                // existing.
                return false;
            }
        }

        /// <summary>Libera el enlace Win32 hacia el servicio de Windows para poder modificarlo/eliminarlo.</summary>
        public void LiberarServiceController()
        {
            // Close and Dispose are called separately and their errors ignored, so calling this
            // repeatedly is harmless.
            if (service != null)
            {
                try { service.Close(); } catch { }
                try { service.Dispose(); } catch { }
                service = null;
            }
        }

        public ServiceControllerStatus estadoServicio()
        {
            // Requires a successful existeServicio first; if service is null this throws
            // NullReferenceException.
            return service.Status;
        }

        // ---------------------------------------------------------------------
        // Instalación / gestión del servicio Windows
        // ---------------------------------------------------------------------

        /// <summary>
        /// Instala el servicio Windows <see cref="ServiceName"/> en el equipo actual.
        /// Si se proporciona <paramref name="servicioPackageUrl"/>, descarga los archivos y los
        /// despliega en la ruta FIJA <see cref="ServicioInstallDir"/> (detiene/elimina el servicio,
        /// espera a que libere los archivos y copia); si no, usa los ya presentes en esa ruta.
        /// Lo registra (primero copiando los archivos, luego creándolo, para no dejarlo
        /// huérfano si falla la copia) y configura la recuperación automática ante fallos.
        /// Operación solo soportada en el equipo local.
        /// Devuelve null si tiene éxito o un mensaje de error.
        /// </summary>
        public string instalarServicio(string servicioPackageUrl = null, bool iniciar = false)
        {
            // machine_name comes from the last existeServicio call; a blank name, ".", "localhost"
            // or this machine's own name count as local.
            if (!EsEquipoLocal(machine_name))
            {
                return "La instalación del servicio solo está soportada en el equipo local.\r\n"
                    + "Para " + machine_name + ", instale el servicio desde ese equipo.";
            }

            // Origen de los archivos: descargados de la URL (prioritario) o los ya presentes en la ruta fija.
            string stagingDir = null;
            // The try/finally deletes the staging folder only after EjecutarScriptElevado has
            // returned, because that call blocks and the script copies from the folder.
            try
            {
                // With a URL the files come from the download, and the install folder is not
                // checked because the copy will fill it; without a URL, the files must already be
                // in the install folder.
                if (!string.IsNullOrWhiteSpace(servicioPackageUrl))
                {
                    string err;
                    stagingDir = PrepararStagingServicio(servicioPackageUrl, out err);
                    if (stagingDir == null)
                    {
                        return err;
                    }
                }
                else
                {
                    string errorValida;
                    if (!ValidarArchivosServicio(out errorValida))
                    {
                        return errorValida;
                    }
                }

                string rutaEjecutable = GetRutaEjecutableServicio();
                string destino = ServicioInstallDir;
                // desplegar controls whether the copy section is emitted; labelCrear is where the
                // script jumps once no old service remains: the copy step when deploying,
                // otherwise straight to creation.
                bool desplegar = stagingDir != null;
                string labelCrear = desplegar ? "copiar" : "crear";

                StringBuilder script = new StringBuilder();
                script.AppendLine("@echo off");
                script.AppendLine("echo === Instalacion servicio " + ServiceName + " ===");
                script.AppendLine("echo Destino: " + destino);

                // 1) Detener y eliminar si ya existe
                script.AppendLine("sc query \"" + ServiceName + "\" >nul 2>&1");
                // sc query leaves a nonzero errorlevel when the service does not exist, and "if
                // errorlevel 1" is true for any code of 1 or more, so stop and delete are skipped.
                script.AppendLine("if errorlevel 1 goto " + labelCrear);
                script.AppendLine("echo Servicio existente: deteniendo y eliminando...");
                script.AppendLine("sc stop \"" + ServiceName + "\" >nul 2>&1");
                // Deletion can stay pending while handles are open; this is why
                // LiberarServiceController runs before the script and why the polling loop
                // follows.
                script.AppendLine("sc delete \"" + ServiceName + "\"");
                // Espera activa a que el Service Control Manager termine de procesar la eliminación
                // (puede tardar varios segundos si hay handles abiertos) antes de copiar/crear.
                script.AppendLine("set _intentos=0");
                script.AppendLine(":espera");
                script.AppendLine("timeout /t 1 /nobreak >nul");
                script.AppendLine("sc query \"" + ServiceName + "\" >nul 2>&1");
                script.AppendLine("if errorlevel 1 goto " + labelCrear);
                script.AppendLine("set /a _intentos+=1");
                // Polls once a second, up to 20 times (about 20 s), then continues anyway; the
                // create loop retries if the name is still taken.
                script.AppendLine("if %_intentos% geq 20 goto " + labelCrear);
                script.AppendLine("goto espera");

                // 2) Desplegar en la ruta fija: copiar los archivos ANTES de registrar el
                //    servicio (si la copia fallara quedaría huérfano del todo, con DisplayName vacío).
                if (desplegar)
                {
                    script.AppendLine(":copiar");
                    // Esperar a que el proceso deje de ejecutar el .exe antes de sobrescribirlo.
                    script.AppendLine("echo Esperando a que el servicio libere los archivos...");
                    script.AppendLine("set _proc=0");
                    script.AppendLine(":esperaproc");
                    // find sets errorlevel 1 when tasklist prints no matching line, so "||" jumps
                    // to the copy as soon as no process with that image name is running.
                    script.AppendLine("tasklist /fi \"imagename eq " + ServiceExeFileName + "\" 2>nul | find /i \"" + ServiceExeFileName + "\" >nul || goto copiaahora");
                    script.AppendLine("set /a _proc+=1");
                    // Pasados ~15 s forzamos el cierre del proceso.
                    script.AppendLine("if %_proc% geq 15 goto matarproc");
                    script.AppendLine("timeout /t 1 /nobreak >nul");
                    script.AppendLine("goto esperaproc");
                    script.AppendLine(":matarproc");
                    script.AppendLine("echo Forzando cierre del proceso del servicio...");
                    script.AppendLine("taskkill /f /im \"" + ServiceExeFileName + "\" >nul 2>&1");
                    script.AppendLine("timeout /t 2 /nobreak >nul");
                    script.AppendLine(":copiaahora");
                    script.AppendLine("echo Copiando archivos del servicio a la ruta fija...");
                    script.AppendLine("if not exist \"" + destino + "\" mkdir \"" + destino + "\"");
                    // /e copies subfolders, including empty ones, /y overwrites without asking, /i
                    // treats the target as a folder and /q keeps it quiet; a nonzero errorlevel
                    // jumps to fallocopia, which exits with code 2.
                    script.AppendLine("xcopy /e /y /i /q \"" + stagingDir + "\\*\" \"" + destino + "\\\" >nul");
                    script.AppendLine("if errorlevel 1 goto fallocopia");
                }

                // 3) Crear el servicio (apuntando a la ruta fija) con reintentos: tras 'sc delete' el SCM
                //    tarda unos segundos en liberar el nombre (Win32 1072) y suele quedar registrado con
                //    DisplayName vacío si se reintenta a mano antes de tiempo.
                script.AppendLine(":crear");
                script.AppendLine("set _intentoscrear=0");
                // _ec keeps the errorlevel of the last failed sc create for the final error
                // message.
                script.AppendLine("set _ec=0");
                // Nota: el control de flujo (goto :eof) va en líneas separadas porque un goto dentro de
                // un bloque parentizado ((...)) cierra el paréntesis prematuramente y rompe el script.
                script.AppendLine(":crearloop");
                script.AppendLine("echo Creando servicio...");
                // sc needs the space after "start=", "DisplayName=" and "binPath="; binPath always
                // points at the fixed install path, never at the staging folder.
                script.AppendLine("sc create \"" + ServiceName + "\" start= auto DisplayName= \"" + ServiceName + "\" binPath= \"" + rutaEjecutable + "\"");
                script.AppendLine("if not errorlevel 1 goto creado");
                // This is on its own line, outside any block, so %errorlevel% is expanded when the
                // line runs and still holds sc create's code.
                script.AppendLine("set _ec=%errorlevel%");
                script.AppendLine("set /a _intentoscrear+=1");
                // Up to 15 attempts 2 s apart (about 30 s), after which it jumps to fallo with
                // exit code 1.
                script.AppendLine("if %_intentoscrear% geq 15 goto fallo");
                script.AppendLine("echo Servicio aun marcado para eliminacion (err=%_ec%); reintento %_intentoscrear%...");
                script.AppendLine("timeout /t 2 /nobreak >nul");
                script.AppendLine("goto crearloop");
                script.AppendLine(":creado");

                // 4) Descripción y comportamiento ante fallos
                AppendConfiguracionRecuperacion(script);

                // The errorlevel of sc start is not checked, so the script still ends with exit
                // code 0 if the start fails.
                if (iniciar)
                {
                    script.AppendLine("echo Iniciando servicio...");
                    script.AppendLine("sc start \"" + ServiceName + "\"");
                }

                script.AppendLine("echo === Instalacion correcta ===");
                // Ends the success path, so the failure labels appended after it are reached only
                // through their gotos.
                script.AppendLine("exit /b 0");

                // fallocopia is emitted only when deploying, since only the copy section jumps to
                // it.
                if (desplegar)
                {
                    script.AppendLine(":fallocopia");
                    script.AppendLine("echo ERROR: la copia de archivos a " + destino + " devolvio errorlevel %errorlevel%.");
                    script.AppendLine("exit /b 2");
                }
                script.AppendLine(":fallo");
                script.AppendLine("echo ERROR: 'sc create' devolvio errorlevel %_ec% tras %_intentoscrear% intento(s).");
                // Exit codes: 0 for success, 1 when creation failed, 2 when the copy failed;
                // EjecutarScriptElevado treats any nonzero code as an error and returns the logged
                // output.
                script.AppendLine("exit /b 1");

                // Liberar handles propios antes de modificar el servicio.
                LiberarServiceController();

                return EjecutarScriptElevado(script.ToString(), "instalación del servicio");
            }
            finally
            {
                if (stagingDir != null && System.IO.Directory.Exists(stagingDir))
                {
                    try { System.IO.Directory.Delete(stagingDir, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Shared by instalarServicio and configurarRecuperacionServicio; it emits the description,
        /// failure-action and failureflag commands, and none of their errorlevels are checked.
        /// </summary>
        private static void AppendConfiguracionRecuperacion(StringBuilder script)
        {
            // Restarts 1 min after the first failure, 2 min after the second and 10 min after the
            // third and later ones, until the reset period clears the count.
            string actions = string.Format("restart/{0}/restart/{1}/restart/{2}",
                RecoveryDelayFirstMs, RecoveryDelaySecondMs, RecoveryDelaySubsequentMs);
            script.AppendLine("sc description \"" + ServiceName + "\" \"Importador de bases de datos SOLVIREL (" + ServiceName + ")\"");
            script.AppendLine("sc failure \"" + ServiceName + "\" reset= " + RecoveryResetSeconds + " actions= " + actions);
            // failureflag 1: aplica acciones de recuperación también en cierres anómalos del proceso
            script.AppendLine("sc failureflag \"" + ServiceName + "\" 1");
        }

        /// <summary>Aplica la recuperación automática ante fallos al servicio ya existente.</summary>
        public string configurarRecuperacionServicio()
        {
            // Also rebinds service as a side effect, releasing any earlier controller.
            if (!existeServicio(machine_name))
            {
                return "El servicio " + ServiceName + " no está instalado en " + machine_name + ".";
            }
            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            AppendConfiguracionRecuperacion(script);
            script.AppendLine("exit /b 0");
            return EjecutarScriptElevado(script.ToString(), "configuración de recuperación del servicio");
        }

        /// <summary>
        /// Arranca el servicio mediante <c>sc start</c> con elevación de privilegios.
        /// Devuelve null si tiene éxito o un mensaje de error.
        /// </summary>
        public string iniciarServicio()
        {
            // A one-line script without exit /b; cmd's exit code is whatever errorlevel sc leaves,
            // and a nonzero code returns an error containing sc's output.
            return EjecutarScriptElevado("sc start \"" + ServiceName + "\"", "inicio del servicio");
        }

        /// <summary>
        /// Detiene el servicio mediante <c>sc stop</c> con elevación de privilegios.
        /// Devuelve null si tiene éxito o un mensaje de error.
        /// </summary>
        public string detenerServicio()
        {
            // Same pattern as iniciarServicio, with sc's errorlevel deciding between success and
            // error.
            return EjecutarScriptElevado("sc stop \"" + ServiceName + "\"", "detención del servicio");
        }

        /// <summary>
        /// Reinicia el servicio (stop + espera + start) mediante <c>sc</c> con elevación de privilegios.
        /// Devuelve null si tiene éxito o un mensaje de error.
        /// </summary>
        public string reiniciarServicio()
        {
            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("sc stop \"" + ServiceName + "\"");
            // Espera (hasta 30 s) a que el servicio quede parado antes de arrancarlo.
            script.AppendLine("set _intentos=0");
            script.AppendLine(":espera");
            script.AppendLine("timeout /t 2 /nobreak > nul");
            script.AppendLine("set /a _intentos+=1");
            script.AppendLine("sc query \"" + ServiceName + "\" | find \"STOPPED\" >nul");
            script.AppendLine("if errorlevel 1 if %_intentos% lss 15 goto espera");
            script.AppendLine("sc start \"" + ServiceName + "\"");
            // Only the start's errorlevel sets the exit code; a failed stop alone does not.
            script.AppendLine("if errorlevel 1 exit /b 1");
            script.AppendLine("exit /b 0");
            return EjecutarScriptElevado(script.ToString(), "reinicio del servicio");
        }

        private static bool EsEquipoLocal(string machinename)
        {
            if (string.IsNullOrWhiteSpace(machinename))
            {
                return true;
            }
            // Compared case-insensitively; an IP address or fully qualified name of this same
            // machine does not match, so it counts as non-local.
            return machinename.Equals(System.Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || machinename.Equals(".", StringComparison.OrdinalIgnoreCase)
                || machinename.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ejecuta un script de comandos (cmd) con privilegios de administrador (runas) y
        /// devuelve null si tiene éxito o un mensaje de error con el motivo.
        /// </summary>
        private string EjecutarScriptElevado(string scriptContent, string operacion)
        {
            // A GUID name per call, with the log path derived from it, keeps each run's script and
            // output separate.
            string rutaBat = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "bbdd_sync_svc_" + Guid.NewGuid().ToString("N") + ".bat");
            string rutaLog = rutaBat + ".log";

            try
            {
                // The script is written, and the log later read, with the same Encoding.Default so
                // that the text round-trips consistently.
                System.IO.File.WriteAllText(rutaBat, scriptContent, Encoding.Default);
            }
            catch (Exception ex)
            {
                return "No se pudo preparar la " + operacion + ": " + ex.Message;
            }

            try
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = "cmd.exe";
                // /c "" script" > log 2>&1" — el doble par de comillas externo es imprescindible combinado
                // con Verb=runas + redirección de salida.
                startInfo.Arguments = "/c \"\"" + rutaBat + "\" > \"" + rutaLog + "\" 2>&1\"";
                // runas only works with UseShellExecute set to true and raises the UAC elevation
                // prompt.
                startInfo.Verb = "runas";
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                using System.Diagnostics.Process proceso = System.Diagnostics.Process.Start(startInfo);
                // With shell execution, Process.Start can return null when no new process was
                // started.
                if (proceso == null)
                {
                    return "No se pudo elevar privilegios para la " + operacion + ". Ejecute la aplicación como administrador.";
                }

                // Waits without a timeout, so the caller is blocked for as long as the script's
                // polling and retry loops run, which can exceed a minute during installation.
                proceso.WaitForExit();

                // The log may be missing if cmd failed before the redirection took effect.
                string detalle = System.IO.File.Exists(rutaLog)
                    ? System.IO.File.ReadAllText(rutaLog, Encoding.Default).Trim()
                    : string.Empty;

                // Only the exit code decides success; the log text is used just for the message.
                if (proceso.ExitCode != 0)
                {
                    if (string.IsNullOrWhiteSpace(detalle))
                    {
                        return "Error en la " + operacion + " (código " + proceso.ExitCode + ").";
                    }
                    return "Error en la " + operacion + ":\r\n" + detalle;
                }
                return null;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Cancelación del cuadro UAC
                if (ex.NativeErrorCode == 1223)
                {
                    return "Operación cancelada: se requieren permisos de administrador para la " + operacion + ".";
                }
                return "Error en la " + operacion + ": " + ex.Message;
            }
            catch (Exception ex)
            {
                return "Error en la " + operacion + ": " + ex.Message;
            }
            finally
            {
                // Both temporary files are removed on every path, and a failed delete is ignored
                // so it never replaces the result.
                try
                {
                    if (System.IO.File.Exists(rutaBat))
                    {
                        System.IO.File.Delete(rutaBat);
                    }
                    if (System.IO.File.Exists(rutaLog))
                    {
                        System.IO.File.Delete(rutaLog);
                    }
                }
                catch { }
            }
        }
    }
}
