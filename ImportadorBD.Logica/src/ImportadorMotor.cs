/*
 * Runs the scheduling side of the service. Iniciar only arms a retry timer that keeps trying to
 * connect to the central database. Once connected, it loads this host's programs and creates one
 * Timer per schedulable program, then starts reloads, the daily log purge, auto-update, log sync
 * and the heartbeat. Each program timer ends in EjecutarPrograma, which runs one job at a time per
 * connection id through a single-slot semaphore and counts running work so Detener can wait for
 * it. The connection, the timer list and the program-to-connection map are rebuilt under
 * _syncRoot, the same lock Detener takes to tear everything down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;

namespace ImportadorBD.Logica
{
    public class ImportadorMotor : IDisposable
    {
        private ConexionServidor conexionServidor;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Filled lazily by ObtenerSemaforoConexion with one entry per connection id and never
        /// emptied; it is locked on itself rather than on _syncRoot.
        /// </summary>
        private readonly Dictionary<int, Semaphore> semaforosPorConexion = new Dictionary<int, Semaphore>();
        /// <summary>
        /// Maps program id to connection id, both stored as boxed ints. Programador rebuilds it and
        /// EjecutarPrograma reads it to find the semaphore. It also holds enabled programs that end
        /// up with no timer because of their date window or schedule.
        /// </summary>
        private readonly Hashtable programas_conexiones = new Hashtable();
        /// <summary>
        /// Holds every regular and catch-up timer created by Programador; DetenerTimersProgramas
        /// disposes them all together.
        /// </summary>
        private readonly List<Timer> lista_programas = new List<Timer>();
        private Timer timerRecargaProgramas;
        private Timer timerReintentoConexion;
        private Timer timerPurgaLog;
        private readonly Random rndPurga = new Random();
        private TimerCallback callbackImportacion;
        private TimerCallback callbackVerificacion;
        private ServicioAutoActualizador autoActualizador;
        private ImportadorLogSync logSync;
        /// <summary>
        /// Timer callbacks read these flags without the lock. deteniendo makes pending callbacks
        /// return early, and inicializado gates all work that needs the central connection.
        /// </summary>
        private volatile bool deteniendo;
        private volatile bool inicializado;
        /// <summary>
        /// Changed with Interlocked in EjecutarPrograma; Detener polls it to wait for running work.
        /// </summary>
        private int importacionesEnCurso;
        private bool disposed;

        public bool Inicializado { get { return inicializado; } }

        public int ImportacionesEnCurso { get { return importacionesEnCurso; } }

        /// <summary>
        /// Arms only the connection retry timer, with due time 0, so the first attempt runs at once
        /// on a pool thread and Iniciar returns before any connection exists. The callbacks are
        /// built here because Programador hands them to every program timer.
        /// </summary>
        public void Iniciar()
        {
            if (inicializado || disposed)
                return;

            deteniendo = false;
            Importaciones.ServiceStopRequested = false;
            callbackImportacion = new TimerCallback(ImportacionThread);
            callbackVerificacion = new TimerCallback(VerificacionThread);
            Datos.DatosTrace.ErrorHandler = (message, ex) => ImportadorLogger.Error(message, ex);   // backstop de fallos mudos
            ImportadorLogger.Info("ImportadorMotor iniciando. Host=" + Environment.MachineName);
            timerReintentoConexion = new Timer(ReintentoConexionCallback, null, 0, ServicioConfig.InitRetrySeconds * 1000);
        }

        /// <summary>
        /// Sets the stop flags first so callbacks that are already queued return early. It then
        /// disposes every timer and helper under _syncRoot, which also makes it wait for a start
        /// that is in progress inside ReintentoConexionCallback.
        /// </summary>
        public void Detener()
        {
            if (disposed)
                return;

            ImportadorLogger.Info("Deteniendo ImportadorMotor.");
            deteniendo = true;
            Importaciones.ServiceStopRequested = true;

            lock (_syncRoot)
            {
                DetenerTimersProgramas();

                if (timerRecargaProgramas != null)
                {
                    timerRecargaProgramas.Dispose();
                    timerRecargaProgramas = null;
                }

                if (timerReintentoConexion != null)
                {
                    timerReintentoConexion.Dispose();
                    timerReintentoConexion = null;
                }

                if (timerPurgaLog != null)
                {
                    timerPurgaLog.Dispose();
                    timerPurgaLog = null;
                }

                if (autoActualizador != null)
                {
                    autoActualizador.Dispose();
                    autoActualizador = null;
                }

                if (logSync != null)
                {
                    logSync.Dispose();
                    logSync = null;
                }
            }

            // Deja terminar las importaciones en curso (hasta 2 minutos) antes de cerrar la conexión.
            var waited = 0;
            // Polls every 500 ms, at most 240 times. The count includes runs still waiting on
            // their connection semaphore, because EjecutarPrograma raises the counter before
            // WaitOne.
            while (importacionesEnCurso > 0 && waited < 120000)
            {
                Thread.Sleep(500);
                waited += 500;
            }

            if (importacionesEnCurso > 0)
                ImportadorLogger.Warning("ImportadorMotor detenido con " + importacionesEnCurso + " importación(es) aún en curso.");

            // The connection is closed even if runs remain after the wait. inicializado is cleared
            // only at the end, after which Iniciar can start the engine again.
            if (conexionServidor != null)
            {
                try { conexionServidor.Desconectar(); }
                catch (Exception ex) { ImportadorLogger.Warning("Error al desconectar servidor central: " + ex.Message); }
                conexionServidor = null;
            }

            inicializado = false;
            ImportadorLogger.Info("ImportadorMotor detenido.");
        }

        /// <summary>Recarga manual de programas desde el servidor central (uso interno/depuración).</summary>
        public void RecargarProgramas()
        {
            if (deteniendo || !inicializado)
            {
                ImportadorLogger.Warning("No se puede recargar: motor no inicializado.");
                return;
            }

            try
            {
                ImportadorLogger.Info("Recarga manual de programación.");
                Programador();
            }
            catch (Exception ex)
            {
                ImportadorLogger.Error("Error en recarga manual de programación.", ex);
            }
        }

        /// <summary>
        /// disposed is set only after Detener has run, so Detener runs in full exactly once; after
        /// that, Iniciar and Detener return immediately.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            Detener();
            disposed = true;
        }

        /// <summary>
        /// Timer callback that repeats every InitRetrySeconds until one attempt succeeds. The check
        /// outside the lock is a cheap early exit, and it is repeated inside the lock.
        /// </summary>
        private void ReintentoConexionCallback(object state)
        {
            if (deteniendo || inicializado)
                return;

            // Under the lock that Detener takes, so a stop waits for a start in progress and a
            // start that comes after a stop does nothing.
            lock (_syncRoot)
            try
            {
                if (deteniendo || inicializado)
                    return;
                // Order matters here. Orphaned 'En proceso' rows are marked before Programador
                // creates any timer. Programador runs before inicializado is set, which its guard
                // allows because conexionServidor is already non-null. Monitor locks are
                // reentrant, so its own lock on _syncRoot does not block on this thread.
                InicializarConexion();
                var limpiadas = conexionServidor.MarcarImportacionesHuerfanasEnProceso();
                if (limpiadas > 0)
                    ImportadorLogger.Warning("Limpieza al arrancar: " + limpiadas +
                        " importación(es) habían quedado 'En proceso' sin terminar (normalmente por reinicio/cierre del servicio " +
                        "mientras importaban, p.ej. al actualizarlo a mano). Se marcan como Error para no dejarlas colgadas; " +
                        "en su próxima ejecución programada se repiten.");
                Programador(esArranque: true);

                // The reload timer first fires after ReloadProgramsMinutes and then repeats at
                // that period; a value of 15 gives 900000 ms.
                if (timerRecargaProgramas == null)
                    timerRecargaProgramas = new Timer(
                        RecargaProgramasCallback,
                        null,
                        ServicioConfig.ReloadProgramsMinutes * 60000,
                        ServicioConfig.ReloadProgramsMinutes * 60000);

                inicializado = true;

                // The retry timer disposes itself from its own callback once startup succeeds. An
                // exception before this point leaves it armed, so the next tick repeats the whole
                // sequence with a new connection from InicializarConexion.
                if (timerReintentoConexion != null)
                {
                    timerReintentoConexion.Dispose();
                    timerReintentoConexion = null;
                }

                ImportadorLogger.Info("ImportadorMotor operativo y conectado a la base de datos central.");

                // The null checks stop a second successful start from creating duplicate helpers.
                if (autoActualizador == null)
                {
                    autoActualizador = new ServicioAutoActualizador();
                    autoActualizador.Iniciar();
                }

                if (logSync == null)
                {
                    logSync = new ImportadorLogSync();
                    logSync.Iniciar(conexionServidor);
                }

                // Versión del servicio para etiquetar sus WARN/ERROR de BBSync_Logs (mismo valor que el auto-actualizador del manifiesto).
                ImportadorLogger.AppVersion = GetVersionServicio() ?? "";
                ImportadorLogDbSink.Wire(ServicioConfig.ConnectionString);   // los WARN/ERROR del propio servicio también a BBSync_Logs

                RegistrarLatido(arranque: true);

                // Purga diaria de BBSync_Logs (>3 meses), ~04:00 más 0..15 minutos aleatorios. Bajo commit coordinado
                // por fila (tabla de control), NINGUNO de los servidores puede perderse el día: el primero que arranca
                // lo reclama y purga; los demás, al despertar y comprobarlo, ven que ya está hecho. Se reprograma el
                // timer al terminar (el momento cambia cada día y salta al día siguiente si la hora ya pasó).
                if (timerPurgaLog == null)
                    timerPurgaLog = new Timer(PurgaLogCallback, null, MsHastaPurga(manana: false), Timeout.Infinite);
            }
            catch (Exception ex)
            {
                // Any failure ends here with inicializado still false, so the retry timer keeps
                // trying.
                ImportadorLogger.Error("No se pudo inicializar ImportadorMotor. Se reintentará en " + ServicioConfig.InitRetrySeconds + " segundos.", ex);
            }
        }

        /// <summary>Milisegundos hasta la próxima purga programada: hoy a las 04:00 (si ya pasó, mañana) o mañana (tras la purga),
        /// cada una desplazada 0..15 minutos aleatorios. Mínimo 1s.</summary>
        private long MsHastaPurga(bool manana)
        {
            var ahora = DateTime.Now;
            // Next(0, 16) gives an offset of 0 to 15 minutes, both ends included.
            int desfase = rndPurga.Next(0, 16);
            DateTime objetivo = (manana ? ahora.Date.AddDays(1) : ahora.Date)
                .AddHours(4).AddMinutes(desfase);
            // Example with desfase 7: at 03:50 the target is 04:07 today, 1020000 ms away; at
            // 05:00 it moves to 04:07 tomorrow. With manana true the target is always tomorrow.
            if (!manana && objetivo <= ahora)                 // hora objetivo ya pasada hoy → la purga de hoy se pierde: volver a mañana en el mismo momento «nominal»
                objetivo = ahora.Date.AddDays(1).AddHours(4).AddMinutes(desfase);

            double ms = (objetivo - ahora).TotalMilliseconds;
            // The 1000 ms floor keeps the due time positive when the target is reached during the
            // call.
            return ms < 1000 ? 1000 : (long)ms;
        }

        /// <summary>
        /// One-shot callback: the timer has an infinite period and is re-armed in finally, so every
        /// run schedules the next one whatever its outcome.
        /// </summary>
        private void PurgaLogCallback(object state)
        {
            try
            {
                // Returning here still goes through finally, which re-arms the timer unless a stop
                // is in progress.
                if (deteniendo || !inicializado) return;

                // BBDD_BS compartida: SOLO el primer servicio del día purga. Reclamo con commit coordinado por fila.
                if (conexionServidor.ReclamarPurgaLog(Environment.MachineName))
                {
                    // Only the host whose claim succeeds deletes rows older than 3 months; the
                    // other hosts only log.
                    var borrados = conexionServidor.PurgarLogErroresMeses(3);
                    ImportadorLogger.Info("Purga nocturna del log: borrados " + borrados +
                        " registro(s) anteriores a 3 meses.");
                }
                else
                    ImportadorLogger.Info("Purga nocturna del log: ya ejecutada hoy por otro servidor; se omite.");
            }
            catch (Exception ex)
            {
                ImportadorLogger.Error("Error en la purga nocturna del log.", ex);
            }
            finally
            {
                // Siguiente purga, recalculada (otro instante aleatorio y día siguiente): aunque la de hoy estuviera perdida o se hubiera reclamado.
                try { if (timerPurgaLog != null && !deteniendo) timerPurgaLog.Change(MsHastaPurga(manana: true), Timeout.Infinite); } catch { }
            }
        }

        /// <summary>
        /// Runs every ReloadProgramsMinutes. Each run rebuilds all program timers and sends a
        /// heartbeat that is not marked as a startup.
        /// </summary>
        private void RecargaProgramasCallback(object state)
        {
            if (deteniendo || !inicializado)
                return;

            try
            {
                ImportadorLogger.Info("Recargando programación de importaciones.");
                Programador();
                RegistrarLatido(arranque: false);
            }
            catch (Exception ex)
            {
                // Timeout transitorio de red a la BBDD central (forzado por el host remoto): un solo reintento rápido, y si
                // persiste se pospone al próximo ciclo sin alarmar (cada ciclo ya reintenta solo). Otros errores → ERROR.
                if (EsTimeoutTransitorio(ex))
                {
                    // A transient timeout gets one retry after 3 s. A second timeout is logged as
                    // Info and any other second failure as Error; both paths return before the
                    // generic Error below.
                    try { System.Threading.Thread.Sleep(3000); Programador(); RegistrarLatido(arranque: false); return; }
                    catch (Exception ex2)
                    {
                        if (EsTimeoutTransitorio(ex2)) ImportadorLogger.Info("Recarga de programación pospuesta (timeout transitorio del central); se reintenta en el próximo ciclo. " + (ex2.InnerException ?? ex2).Message);
                        else ImportadorLogger.Error("Error recargando programación (tras reintento).", ex2);
                        return;
                    }
                }
                ImportadorLogger.Error("Error recargando programación.", ex);
            }
        }

        /// <summary>Detecta los timeouts transitorios del socket a la BBDD central en la cadena de excepciones.</summary>
        private static bool EsTimeoutTransitorio(Exception ex)
        {
            // Walks the exception and each InnerException, matching lowercase fragments in English
            // or Spanish. 'connection' and 'reset' must both appear in the same message.
            for (var e = ex; e != null; e = e.InnerException)
            {
                var m = (e.Message ?? "").ToLowerInvariant();
                if (m.Contains("timeout") || m.Contains("tiempo de espera") || m.Contains("forzado la interrupción") ||
                    m.Contains("forcibly closed") || (m.Contains("connection") && m.Contains("reset")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries to close any previous connection and ignores errors, so each retry starts from a
        /// new connection object. An exception from Conectar goes up to the caller's catch.
        /// </summary>
        private void InicializarConexion()
        {
            if (conexionServidor != null)
            {
                try { conexionServidor.Desconectar(); } catch { }
            }

            conexionServidor = new ConexionServidor();
            conexionServidor.Conectar(ServicioConfig.ConnectionString);
        }

        /// <summary>
        /// Rebuilds every program timer for this host from the central tables. All of it runs under
        /// _syncRoot, so it cannot interleave with Detener or another reload.
        /// </summary>
        private void Programador(bool esArranque = false)
        {
            lock (_syncRoot)
            {
                // Returns only when the engine is neither initialized nor connected. During
                // startup the connection exists before inicializado is set, so the first call goes
                // through.
                if (!inicializado && conexionServidor == null)
                    return;

                var hostName = Environment.MachineName;
                // If no servidores row matches the host name, 0 is used as the server id in the
                // programs query.
                var filasServidor = conexionServidor.getTableBy("servidores", "host_name", hostName);
                var filasProgramas = conexionServidor.getTableBy(
                    "programas",
                    "id_servidor_ejecucion",
                    filasServidor.Rows.Count > 0 ? filasServidor.Rows[0]["id_servidor"] : 0);

                var ahora = DateTime.Now;
                // Old timers are disposed and the map cleared before the loop. An exception
                // partway through therefore leaves only the programs handled so far scheduled.
                DetenerTimersProgramas();
                programas_conexiones.Clear();

                var encontrados = filasProgramas.Rows.Count;
                var habilitados = 0;
                var programados = 0;

                if (encontrados > 0)
                {
                    foreach (DataRow fila in filasProgramas.Rows)
                    {
                        // Only rows whose habilitado converts to the text "1" count; any other
                        // value, including DBNull, is skipped.
                        if (fila["habilitado"].ToString() != "1")
                            continue;

                        habilitados++;
                        var id_programa = int.Parse(fila["id_programa"].ToString());
                        // Null columns are detected by the runtime type name DBNull; other values
                        // are unboxed directly to DateTime, TimeSpan or parsed as int.
                        DateTime? fhInicio = fila["fh_inicio"].GetType().Name != "DBNull" ? (DateTime?)fila["fh_inicio"] : null;
                        DateTime? fhFin = fila["fh_fin"].GetType().Name != "DBNull" ? (DateTime?)fila["fh_fin"] : null;
                        TimeSpan? horaDesde = fila["intradiario_hora_desde"].GetType().Name != "DBNull" ? (TimeSpan?)fila["intradiario_hora_desde"] : null;
                        TimeSpan? horaHasta = fila["intradiario_hora_hasta"].GetType().Name != "DBNull" ? (TimeSpan?)fila["intradiario_hora_hasta"] : null;
                        int? intervalo = fila["intradiario_intervalo_minutos"].GetType().Name != "DBNull" ? int.Parse(fila["intradiario_intervalo_minutos"].ToString()) : (int?)null;
                        var idPer = int.Parse(fila["id_periodicidad"].ToString());
                        var idConexion = int.Parse(fila["id_conexion"].ToString());
                        var esVerif = int.Parse(fila["is_verificacion"].ToString());
                        // The mapping is added before the date check, so programs outside their
                        // window are still mapped. Hashtable.Add throws on a repeated id_programa,
                        // which ends this rebuild in the caller's catch.
                        programas_conexiones.Add(id_programa, idConexion);

                        // Scheduling needs fh_inicio set and already reached, and fh_fin either
                        // null or not yet passed; an fh_fin equal to now still counts as inside
                        // the window.
                        if (!fhInicio.HasValue || fhInicio.Value > ahora || (fhFin.HasValue && fhFin.Value < ahora))
                        {
                            ImportadorLogger.Info("Programa " + id_programa + " omitido: fuera de ventana de fechas.");
                            continue;
                        }

                        int startDue, period;
                        // When CalcularTimerPrograma returns false the program gets no timer.
                        // Otherwise startDue and period become the Timer's due time and interval
                        // in ms.
                        if (!ImportadorProgramacion.CalcularTimerPrograma(id_programa, idPer, fhInicio.Value,
                                horaDesde, horaHasta, intervalo, ahora, out startDue, out period))
                            continue;

                        // is_verificacion equal to 1 selects the verification callback; any other
                        // value runs an import.
                        var timerCallback = (esVerif == 1) ? callbackVerificacion : callbackImportacion;
                        lista_programas.Add(new Timer(timerCallback, id_programa, startDue, period));
                        programados++;
                        ImportadorLogger.Info("Timer creado para programa " + id_programa +
                            " (conexión " + idConexion + ", inicio en " + startDue + " ms, periodo " + period + " ms).");

                        // Programa sólo-arranque: catch-up. En recargas periódicas NUNCA se re-dispara por su propio uso/humo.
                        if (esArranque)
                        {
                            try
                            {
                                int ultimoEstado = 0;
                                DateTime? ultimoOk = null;
                                var dtUlt = conexionServidor.getUltimaImportacionPrograma(id_programa);
                                if (dtUlt.Rows.Count == 1)
                                {
                                    if (dtUlt.Rows[0]["ultimo_estado"] != DBNull.Value) ultimoEstado = Convert.ToInt32(dtUlt.Rows[0]["ultimo_estado"]);
                                    if (dtUlt.Rows[0]["ultimo_ok"] != DBNull.Value) ultimoOk = Convert.ToDateTime(dtUlt.Rows[0]["ultimo_ok"]);
                                }

                                // Expected gap between runs by id_periodicidad: 1 uses the
                                // intraday minutes, 2 is one day, 3 is seven days and 4 is thirty
                                // days. Any other id, or a missing intraday interval, gives 0,
                                // which turns off the missed-run test.
                                double intervaloMs = idPer == 1 ? (intervalo ?? 0) * 60000.0 :
                                                     idPer == 2 ? 1 * 24 * 3600000.0 :
                                                     idPer == 3 ? 7 * 24 * 3600000.0 :
                                                     idPer == 4 ? 30 * 24 * 3600000.0 : 0;

                                // A catch-up run happens when the last state is Estados.Error or
                                // 6, or when the last success is missing or older than one
                                // interval. Example: for a daily program whose last success was 30
                                // h ago, 108000000 ms is more than 86400000 ms, so it runs.
                                bool ultimoFueError = (ultimoEstado == Datos.ConexionServidor.Estados.Error ||
                                                  ultimoEstado == 6);
                                bool skip = intervaloMs > 0 && (ultimoOk == null || (ahora - ultimoOk.Value).TotalMilliseconds > intervaloMs);

                                if (ultimoFueError || skip)
                                {
                                    // programados already counts this program, so the first
                                    // catch-up fires at 9000 ms and a second scheduled program's
                                    // at 13000 ms. The one-shot timer is kept in lista_programas
                                    // and disposed at the next rebuild.
                                    var catchupDelay = 5000 + (programados * 4000);  // escalonado: se reparten en el tiempo
                                    lista_programas.Add(new Timer(timerCallback, id_programa, catchupDelay, Timeout.Infinite));
                                    ImportadorLogger.Info("Catch-up: programa " + id_programa + " se ejecutará ya en " +
                                        catchupDelay + " ms (motivo=" + (ultimoFueError ? "último intento con error" : "ejecución saltada") +
                                        ", último_estado=" + ultimoEstado + ", último_ok=" + (ultimoOk.HasValue ? ultimoOk.Value.ToString("yyyy-MM-dd HH:mm") : "nunca") + ").");
                                }
                            }
                            catch (Exception catchEx)
                            {
                                // A failure while evaluating catch-up only logs a warning; the
                                // program keeps its regular timer.
                                ImportadorLogger.Warning("Catch-up: no se pudo evaluar el programa " + id_programa + ": " + catchEx.Message);
                            }
                        }
                    }
                }

                ImportadorLogger.Info("Programador: host=" + hostName + ", encontrados=" + encontrados +
                    ", habilitados=" + habilitados + ", timers=" + programados + ".");
            }
        }

        /// <summary>
        /// Callers hold _syncRoot. Callbacks that are already running continue after Dispose, and
        /// EjecutarPrograma checks deteniendo again after taking its semaphore.
        /// </summary>
        private void DetenerTimersProgramas()
        {
            foreach (var timer in lista_programas)
                timer.Dispose();

            lista_programas.Clear();
        }

        /// <summary>Versión del ejecutable (FileVersion) para identificar en la GUI qué versión está en cada servidor.</summary>
        private static string GetVersionServicio()
        {
            try
            {
                // Any failure returns null; the AppVersion assignment turns that into an empty
                // string.
                var ruta = Process.GetCurrentProcess().MainModule.FileName;
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(ruta).FileVersion;
            }
            catch { return null; }
        }

        /// <summary>Latido del servicio (por host) para que la GUI distinga Funcionando/Caído/Actualizando.</summary>
        private void RegistrarLatido(bool arranque)
        {
            // Heartbeat failures are swallowed so they never interrupt startup or the reload
            // cycle.
            try
            {
                if (conexionServidor != null)
                    conexionServidor.RegistrarLatidoServicio(Environment.MachineName, GetVersionServicio(), arranque);
            }
            catch { }
        }

        /// <summary>
        /// A single-slot semaphore per connection id, so runs of different programs that share a
        /// connection execute one at a time.
        /// </summary>
        private Semaphore ObtenerSemaforoConexion(int id_conexion)
        {
            lock (semaforosPorConexion)
            {
                Semaphore sem;
                if (!semaforosPorConexion.TryGetValue(id_conexion, out sem))
                {
                    sem = new Semaphore(1, 1);
                    semaforosPorConexion[id_conexion] = sem;
                }

                return sem;
            }
        }

        /// <summary>
        /// id_programa arrives boxed as the timer state set by Programador.
        /// </summary>
        private void ImportacionThread(object id_programa)
        {
            EjecutarPrograma((int)id_programa, false);
        }

        private void VerificacionThread(object id_programa)
        {
            EjecutarPrograma((int)id_programa, true);
        }


        /// <summary>
        /// Shared body of the import and verification timers. The counter goes up before the
        /// semaphore wait, so Detener also waits for runs queued behind another one.
        /// </summary>
        private void EjecutarPrograma(int id_programa, bool esVerificacion)
        {
            if (deteniendo || !inicializado)
                return;

            if (!programas_conexiones.ContainsKey(id_programa))
            {
                ImportadorLogger.Warning("Programa " + id_programa + " no encontrado en memoria.");
                return;
            }

            var id_conexion = (int)programas_conexiones[id_programa];
            var semaforo = ObtenerSemaforoConexion(id_conexion);
            var permisoAdquirido = false;
            Importaciones importacion = null;

            Interlocked.Increment(ref importacionesEnCurso);
            try
            {
                // WaitOne without a timeout blocks this pool thread until the connection is free.
                // After waking, deteniendo is checked again so no run starts once a stop has
                // begun.
                permisoAdquirido = semaforo.WaitOne();
                if (!permisoAdquirido || deteniendo)
                    return;

                // Los timers de VERIFICACIÓN son independientes y pueden coincidir con una importación: no se omiten.
                if (!esVerificacion && conexionServidor.hayImportacionEnProcesoPrograma(id_programa))
                {
                    ImportadorLogger.Info("Programa " + id_programa + " ya tiene una importación en curso; se OMITE la ejecución programada (evita solape).");
                    return;
                }

                var tipo = esVerificacion ? "verificación" : "importación";
                ImportadorLogger.Info("Iniciando " + tipo + " del programa " + id_programa + " (conexión " + id_conexion + ").");

                // Each run opens its own destination and ODBC connections. If either fails to
                // open, the run logs and returns, and finally closes whatever was opened.
                importacion = new Importaciones(conexionServidor, id_conexion);
                if (!importacion.ConectarDestino())
                {
                    ImportadorLogger.Error("No se pudo conectar al destino para programa " + id_programa + ".");
                    return;
                }

                if (!importacion.ConectarODBC())
                {
                    ImportadorLogger.Error("No se pudo conectar al origen ODBC para programa " + id_programa + ".");
                    return;
                }

                if (esVerificacion)
                    importacion.VerificacionProgramada(id_programa);
                else
                    importacion.ImportacionProgramada(id_programa);

                ImportadorLogger.Info("Finalizada " + tipo + " del programa " + id_programa + ".");
            }
            catch (Exception ex)
            {
                ImportadorLogger.Error("Error ejecutando programa " + id_programa + " (conexión " + id_conexion + ").", ex);
            }
            finally
            {
                // Release happens only when the permit was taken, so an exception before WaitOne
                // cannot release the one-slot semaphore beyond its limit.
                if (importacion != null)
                    importacion.DesconectarTodo();

                if (permisoAdquirido)
                    semaforo.Release();

                Interlocked.Decrement(ref importacionesEnCurso);
            }
        }
    }
}
