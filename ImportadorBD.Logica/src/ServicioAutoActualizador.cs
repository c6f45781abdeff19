using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Auto-actualización del servicio: cada <see cref="ServicioConfig.UpdateCheckHours"/> descarga el paquete de
    /// <see cref="ServicioConfig.ServicioPackageUrl"/> a un staging y, si trae una versión más nueva que la que corre,
    /// lanza un script desacoplado que para el servicio, copia los archivos a
    /// <see cref="OperacionesWindows.ServicioInstallDir"/> y lo vuelve a arrancar (el servicio no puede sobrescribirse).
    /// </summary>
    public class ServicioAutoActualizador : IDisposable
    {
        /// <summary>Primera comprobación unos minutos después de arrancar, para no competir con el arranque.</summary>
        private const int PrimeraComprobacionMinutos = 5;

        private readonly object _lock = new object();
        private volatile Timer timer;
        private volatile bool relevoLanzado;

        public void Iniciar()
        {
            try
            {
                if (!ServicioConfig.AutoUpdateEnabled)
                    return;

                timer = new Timer(ComprobarCallback, null, TimeSpan.FromMinutes(PrimeraComprobacionMinutos),
                    TimeSpan.FromHours(ServicioConfig.UpdateCheckHours));
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("No se pudo iniciar el auto-actualizador del servicio: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // No espera a una comprobación en curso (descarga): ésta ve el timer a null y no lanza el relevo.
            var t = timer;
            timer = null;
            if (t != null)
                t.Dispose();
        }

        /// <summary>Descarga el paquete y compara la versión de su <c>ImportadorBD.Servicio</c> con la que corre. True si es
        /// más nueva: <paramref name="stagingDir"/> queda para el relevo. Si no, el staging se borra y queda null.</summary>
        public bool HayVersionNueva(out string stagingDir)
        {
            string error;
            stagingDir = OperacionesWindows.PrepararStagingServicio(ServicioConfig.ServicioPackageUrl, out error);
            if (stagingDir == null)
            {
                ImportadorLogger.Warning("Auto-actualización: " + error);
                return false;
            }

            var versionPaquete = LeerVersion(Path.Combine(stagingDir, OperacionesWindows.ServiceExeFileNamePublic));
            var versionActual = LeerVersion(Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : null);
            if (versionPaquete != null && versionActual != null && versionPaquete > versionActual)
            {
                ImportadorLogger.Info("Auto-actualización: versión nueva " + versionPaquete + " (en ejecución " + versionActual + ").");
                return true;
            }

            if (versionPaquete == null || versionActual == null)
                ImportadorLogger.Warning("Auto-actualización: no se pudo leer la versión (paquete=" + versionPaquete + ", en ejecución=" + versionActual + ").");
            try { Directory.Delete(stagingDir, true); } catch { }
            stagingDir = null;
            return false;
        }

        private static Version LeerVersion(string ruta)
        {
            try
            {
                Version v;
                return Version.TryParse(FileVersionInfo.GetVersionInfo(ruta).FileVersion, out v) ? v : null;
            }
            catch { return null; }
        }

        private void ComprobarCallback(object state)
        {
            if (relevoLanzado || !Monitor.TryEnter(_lock))
                return;
            try
            {
                if (timer == null)
                    return;

                string stagingDir;
                if (!HayVersionNueva(out stagingDir))
                    return;
                if (timer != null)
                    LanzarRelevo(stagingDir);
                else
                    try { Directory.Delete(stagingDir, true); } catch { }   // detenido durante la descarga
            }
            catch (Exception ex)
            {
                ImportadorLogger.Error("Error en la comprobación de actualización del servicio.", ex);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>Script desacoplado (sobrevive a la parada del servicio): sc stop, espera a que el exe se libere,
        /// xcopy a la ruta fija, sc start y limpieza del staging y de sí mismo.</summary>
        private void LanzarRelevo(string stagingDir)
        {
            string servicio = OperacionesWindows.ServiceNamePublic;
            string exe = OperacionesWindows.ServiceExeFileNamePublic;
            string destino = OperacionesWindows.ServicioInstallDir;
            string rutaCmd = Path.Combine(Path.GetTempPath(), "bbdd_sync_update_" + Guid.NewGuid().ToString("N") + ".cmd");

            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("sc stop \"" + servicio + "\" >nul 2>&1");
            script.AppendLine("set _proc=0");
            script.AppendLine(":esperaproc");
            script.AppendLine("timeout /t 2 /nobreak >nul");
            script.AppendLine("tasklist /fi \"imagename eq " + exe + "\" 2>nul | find /i \"" + exe + "\" >nul || goto copiar");
            script.AppendLine("set /a _proc+=1");
            script.AppendLine("if %_proc% lss 30 goto esperaproc");
            script.AppendLine("taskkill /f /im \"" + exe + "\" >nul 2>&1");
            script.AppendLine("timeout /t 2 /nobreak >nul");
            script.AppendLine(":copiar");
            script.AppendLine("xcopy /e /y /i /q \"" + stagingDir + "\\*\" \"" + destino + "\\\" >nul");
            script.AppendLine("sc start \"" + servicio + "\" >nul 2>&1");
            script.AppendLine("rd /s /q \"" + stagingDir + "\"");
            script.AppendLine("(goto) 2>nul & del \"%~f0\"");
            File.WriteAllText(rutaCmd, script.ToString(), Encoding.Default);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = "/c \"" + rutaCmd + "\"";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            Process.Start(startInfo);
            relevoLanzado = true;
            ImportadorLogger.Info("Auto-actualización: relevo lanzado (" + rutaCmd + "); el servicio se detendrá para copiar la versión nueva.");
        }
    }
}
