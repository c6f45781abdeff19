using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Static logger shared by the whole process. Every line goes to the daily file, the in-memory
    /// event, the optional central sink (WARN/ERROR only) and the Windows event log, serialised by
    /// one lock.
    /// </summary>
    public static class ImportadorLogger
    {
        private const string EventSourceName = "BBDD_Sync";
        private const string EventLogName = "Application";

        private static readonly object _lock = new object();
        private static string _logDirectory = @"C:\BBDD_Sync\logs";
        private static bool _eventLogReady;

        /// <summary>
        /// A blank directory keeps the current one. A failure to create the directory is ignored,
        /// so file writes may fail silently afterwards.
        /// </summary>
        public static void Configure(string logDirectory)
        {
            if (!string.IsNullOrWhiteSpace(logDirectory))
                _logDirectory = logDirectory;

            try
            {
                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);
            }
            catch (Exception)
            {
                // Sin permisos para crear el directorio: se seguirá escribiendo en EventLog si está disponible.
            }

            EnsureEventLogSource();
        }

        /// <summary>Activa el backstop: todo fallo interno de DatosSQL/ConexionServidor (que hoy se traga en silencio) acaba en el log con su stacktrace.
        /// Se llama en el arranque de cada proceso (servicio/admin/editor); el tag ayuda a saber de qué proceso viene.</summary>
        public static void WireDatosTrace(string prefijo)
        {
            // This replaces any previous handler. The prefix is prepended to every message, so it
            // should include its own separator.
            Datos.DatosTrace.ErrorHandler = (message, ex) => Error(prefijo + message, ex);
        }

        public static void Info(string message) => Write("INFO", message, null);

        public static void Warning(string message) => Write("WARN", message, null);

        public static void Error(string message, Exception ex = null) => Write("ERROR", message, ex);

        /// <summary>Versión del exe (se fija al arrancar el servicio) para etiquetar las filas de BBSync_Logs.</summary>
        public static string AppVersion = "";

        /// <summary>Evento en memoria: cada línea formateada que se escribe en el fichero (para que la GUI la muestre en vivo).</summary>
        public static event Action<string> LogWritten;

        /// <summary>Destino opcional hacia el BBDD_BS central: el servicio lo engancha con la conexión viva para que los
        /// WARN/ERROR del propio servicio (motor, auto-actualizador…) lleguen también a BBSync_Logs (no solo a la GUI conectada).
        /// Firma: (nivel, mensaje, stacktrace, línea-formateada). Se invoca fuera del lock y protegido (un fallo no rompe el log local).</summary>
        public static void WireDbSink(Action<string, string, string, string> sink)
        {
            // Stored without locking. Write reads it once into a local, so swapping it during a
            // write only affects later lines.
            _dbSink = sink;
        }

        private static Action<string, string, string, string> _dbSink;
        /// <summary>
        /// ThreadStatic means the flag only blocks recursion on the same pool thread. A sink
        /// failure that logs from another thread is not caught by it.
        /// </summary>
        [ThreadStatic] private static bool _inDbSink;   // anti-recursión: si el propio envío a BBDD falla y logea, no se reenvía.

        /// <summary>
        /// The line is built outside the lock, so its timestamp and thread id reflect the caller's
        /// moment rather than the order of writing.
        /// </summary>
        private static void Write(string level, string message, Exception ex)
        {
            var line = BuildLine(level, message, ex);

            lock (_lock)
            {
                WriteToFile(line);

                // Subscribers run inside the lock, so a slow handler delays every logging thread.
                // Their exceptions are swallowed.
                try { LogWritten?.Invoke(line); } catch { }

                try
                {
                    var sink = _dbSink;
                    if (sink != null && !_inDbSink && (level == "ERROR" || level == "WARN"))
                    {
                        // ASÍNCRONO: el INSERT a BBSync_Logs va por un job en el ThreadPool para NO bloquear el hilo que
                        // logea (el del motor). Es best-effort de todas formas (la GUI puede no estar conectada); arriesga
                        // perder alguna línea si el proceso muere con el job en vuelo — el fichero local sigue siendo el
                        // canal robusto. _inDbSink se evalúa al encolar y de nuevo en el worker.
                        var exText = ex?.ToString();
                        // The exception is captured as text now, because the worker runs later and
                        // should not hold the live exception object.
                        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                        {
                            if (_inDbSink) return;   // anti-recursión (igual que antes)
                            _inDbSink = true;
                            // The inner catch swallows sink errors. The finally clears the flag
                            // even if that catch itself throws.
                            try { try { sink(level, message, exText, line); } catch { } }
                            finally { _inDbSink = false; }
                        });
                    }
                }
                catch { }

                try
                {
                    if (_eventLogReady)
                    {
                        var type = level == "ERROR"
                            ? EventLogEntryType.Error
                            : level == "WARN"
                                ? EventLogEntryType.Warning
                                : EventLogEntryType.Information;
                        // EventLog.WriteEntry rejects messages that are too long. That exception
                        // lands in the catch below, so long stack traces may only reach the file.
                        EventLog.WriteEntry(EventSourceName, line, type);
                    }
                }
                catch
                {
                    // Sin origen de EventLog o sin permisos: se mantiene solo el log a fichero.
                }
            }
        }

        private static string BuildLine(string level, string message, Exception ex)
        {
            var builder = new StringBuilder();
            // Local time, to the millisecond. Around daylight-saving changes, consecutive lines
            // can go backwards in time.
            builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            builder.Append(" [");
            builder.Append(level);
            builder.Append("] [");
            builder.Append(System.Threading.Thread.CurrentThread.ManagedThreadId);
            builder.Append("] ");
            builder.Append(message);
            if (ex != null)
            {
                builder.AppendLine();
                builder.Append(ex);
            }

            return builder.ToString();
        }

        private static void WriteToFile(string line)
        {
            try
            {
                // The file name is based on the local date at the moment of writing, e.g.
                // servicio_20240105.log, so output rolls over to a new file at local midnight.
                var file = Path.Combine(_logDirectory, "servicio_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Error de disco o de permisos: el log de fichero es opcional, no debe cortar la ejecución.
            }
        }

        private static void EnsureEventLogSource()
        {
            try
            {
                // Creating an event source needs administrative rights, and SourceExists can also
                // throw without them. Either failure leaves _eventLogReady false.
                if (!EventLog.SourceExists(EventSourceName))
                    EventLog.CreateEventSource(EventSourceName, EventLogName);

                _eventLogReady = true;
            }
            catch
            {
                // Necesita permisos administrativos para crear el origen; si no, se usa solo el log a fichero.
                _eventLogReady = false;
            }
        }
    }
}
