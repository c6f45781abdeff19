using System;
using System.Threading;

namespace ImportadorBD.Logica
{
    /// <summary>Destino compartido (servicio, admin y editor) que envía a la tabla central <c>BBSync_Logs</c> del BBDD_BS los
    /// WARN/ERROR de las herramientas y del motor, con el <c>App_Version</c> de la versión concreta (último indicio de qué build
    /// produce un error). Best-effort y protegido por un lock propio: usa una conexión dedicada y su propio SqlCommand, así NO
    /// comparte con el hilo que siga usando la conexión del proceso, y un fallo nunca rompe la app ni el log local. Si el central
    /// no es accesible al arrancar (BBSync_Logs aún no existe) queda desactivado y el resto sigue a fichero.</summary>
    public static class ImportadorLogDbSink
    {
        /// <summary>
        /// This lock serialises Insertar calls on the single shared connection.
        /// </summary>
        private static readonly object _lock = new object();
        private static ConexionServidor _conn;

        /// <summary>Conecta al central y engancha el sink al logger. <paramref name="connectionString"/> = la del BBDD_BS.</summary>
        public static void Wire(string connectionString)
        {
            // With no connection string, nothing is wired and logging stays local only.
            if (string.IsNullOrWhiteSpace(connectionString)) return;
            try
            {
                var c = new ConexionServidor();
                c.Conectar(connectionString);   // lanza si la tabla aún no existe → se queda sin sink
                // _conn is only assigned after Conectar succeeds, so a failed connect never leaves
                // a half-open connection in use.
                _conn = c;
                try { c.AsegurarColumnaVersionLog(); } catch { }   // base ya desplegada: añade la columna visible nueva (idempotente)
                // The sink is wired only once the connection exists. Until then, WARN and ERROR
                // lines are not sent to the central table.
                ImportadorLogger.WireDbSink(Insertar);
            }
            catch { }   // siempre se llama desde Main(), que debe seguir aunque el central no esté listo
        }

        private static void Insertar(string level, string message, string exText, string line)
        {
            // The field is read once into a local so that a later change to _conn cannot swap the
            // connection mid-call.
            var c = _conn;
            if (c == null) return;
            try
            {
                lock (_lock)   // la conexión no es thread-safe; el sink llega aquí desde varios hilos del pool
                    c.InsertarLogErrorServicio(Environment.MachineName, level, message, exText,
                        Thread.CurrentThread.ManagedThreadId, "directo",
                        ImportadorLogSync.CalcularHash(line), DateTime.Now, ImportadorLogger.AppVersion);
            }
            catch { }   // best-effort: nunca propaga
        }
    }
}
