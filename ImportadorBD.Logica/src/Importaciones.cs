/*
 * Copies table definitions and rows from a source database, reached through ODBC or a native
 * connector, into MySQL destination tables, and records structure, runs and status in a catalogue
 * reached through ConexionServidor. An instance is bound to one connection record. ConectarODBC
 * and ConectarDestino fill the conexionODBC and conexionDestino fields, which discovery, reports,
 * DDL helpers and Importar then use. Importar reads a dump (volcado) definition, may mirror
 * deletions, builds the source SELECT and the destination INSERT or upsert text, and writes inside
 * one destination transaction. Program runners call Importar once per dump, with retries. The
 * static FaseNotificada event and ServiceStopRequested flag link each run to the GUI and the
 * service.
 */
using ImportadorBD.Datos;
using System;

using System.Collections;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// An instance is tied to one source connection record and holds per-run state: context ids,
    /// the phase timer, Worker/Arguments and the incremental threshold. Each Importar call
    /// overwrites that state, so calls that run at the same time on one instance would share and
    /// mix it.
    /// </summary>
    public class Importaciones
    {
        /// <summary>Señal de cancelación cooperativa: se activa al parar el servicio (OnStop) para
        /// que el <see cref="Importar"/> en curso salga en el siguiente bloque y haga rollback.</summary>
        public static volatile bool ServiceStopRequested;

        /// <summary>
        /// Catalogue connection supplied by the caller. It handles metadata reads, importaciones
        /// and programas updates, and the startTrans/commitTrans/rollbackTrans pairs used by the
        /// discovery methods.
        /// </summary>
        private ConexionServidor conexionServidor = null;
        /// <summary>
        /// Destination connection. ConectarDestino replaces it and DesconectarTodo sets it to null.
        /// Most destination helpers dereference it directly, so ConectarDestino must have succeeded
        /// before they are called.
        /// </summary>
        private ConexionDestino conexionDestino = null;
        /// <summary>
        /// Source connection. ConectarODBC creates it on first use and builds a fresh one when the
        /// native connector fails. Its quote/quoteSchema helpers build every identifier in source
        /// SQL, which is why the quoting characters are copied onto it after a successful connect.
        /// </summary>
        private ConexionODBC conexionODBC = null;
        /// <summary>
        /// Connection record loaded by id in the constructor. It supplies the driver type, the
        /// quoting characters and the native, ODBC and destination connection strings.
        /// </summary>
        private Conexion conexionObject = null;
        /// <summary>
        /// These two flags hold the result of the last connect attempt. AnalizarColumnasVolcado,
        /// CompararClavesVolcado and similar methods reconnect only when the matching flag is
        /// false.
        /// </summary>
        private bool _isConnectedODBC = false;
        private bool _isConnectedDestino = false;
        /// <summary>
        /// Set only while one of the DoWork handlers runs, and null otherwise. The import loops
        /// read Worker.CancellationPending and set Arguments.Cancel, so cancellation from the GUI
        /// applies only to runs started through those handlers.
        /// </summary>
        private System.ComponentModel.BackgroundWorker Worker = null;
        private System.ComponentModel.DoWorkEventArgs Arguments = null;
        /// <summary>
        /// Destination and source names of the dump being imported. Importar sets them, and the
        /// Nombre* properties expose them, including to is_exectime variables, which read public
        /// properties by name through reflection.
        /// </summary>
        private string esquema_destino;
        private string tabla_destino;
        private string esquema_origen;
        private string tabla_origen;
        /// <summary>
        /// Incremental threshold of the current run. Importar computes it and formats it into the
        /// source filters. FechaHoraUltimaImportacionVolcado exposes it to variables.
        /// </summary>
        private DateTime fh_ultima_importacion_volcado;
        // Contexto del volcado actual (para notificar fases a la GUI en vivo).
        private long _ctxIdImp = 0;
        private int _ctxIdVol = 0;
        private string _ctxTabla = "";
        /// <summary>
        /// Message of the last read or write error in Importar. It is reset at the start of each
        /// run, saved as mensaje_error, and tested by ImportarConReintentos to decide whether a
        /// retry makes sense.
        /// </summary>
        private string _ultimoErrorVolcado = "";

        // Margen (minutos) que se resta al MAX de la columna incremental en destino.
        private const int MargenIncrementalMinutos = 5;

        // Fase en vivo hacia la GUI (estática para suscribirse sin instancia).
        public class FaseInfo
        {
            /// <summary>
            /// Payload of the FaseNotificada event. A new object is built for every notification,
            /// so handlers may keep it.
            /// </summary>
            public long IdImportacion;
            public int IdVolcado;
            public string Tabla;
            /// <summary>
            /// Phase text. FaseImportacion appends the partial and total elapsed seconds to it once
            /// the phase timer is running. Detail lines carry no timing.
            /// </summary>
            public string Texto;
            /// <summary>
            /// True only for failure notifications raised through the three-argument
            /// FaseImportacion.
            /// </summary>
            public bool EsError;
            public System.DateTime Fh;
        }
        /// <summary>
        /// Static, so a subscriber receives phases from every instance. Handlers run synchronously
        /// on the thread doing the import, and any exception they throw is swallowed so the run
        /// goes on.
        /// </summary>
        public static event System.Action<FaseInfo> FaseNotificada;

        /// <summary>
        /// Both stay at default(DateTime) until IniciarCronoFases runs. FaseImportacion treats the
        /// default value as "no timer" and then sends the phase text without timings.
        /// </summary>
        private DateTime _tImpInicio = default(DateTime);
        private DateTime _tFaseAnterior = default(DateTime);

        /// <summary>
        /// Importar calls this right after setting the context fields. From then on each phase
        /// reports the time since the previous phase and since this call.
        /// </summary>
        private void IniciarCronoFases()
        {
            _tImpInicio = DateTime.Now;
            _tFaseAnterior = _tImpInicio;
        }

        /// <summary>
        /// Matches $name$ tokens lazily. [\w\W\S] matches any character, so spaces are allowed. A
        /// condition "$a$ AND $b$" yields the two matches "$a$" and "$b$", which Importar looks up
        /// in its vars table.
        /// </summary>
        private readonly Regex rgx_variable = new Regex(@"\$[\w\W\S]*?\$");
        private readonly Regex rgx_campo = new Regex(@"\[\w*\]");
        /// <summary>
        /// When set to anything other than MinValue, Importar uses it as the incremental threshold
        /// and skips the destination MAX and catalogue lookups.
        /// </summary>
        public DateTime fh_inicial_importacion_volcado = DateTime.MinValue;
        // Forzar borrado/recarga completa aunque el volcado esté en modo normal (lo activa el diálogo de selección).
        public bool ForzarBorradoPrevio = false;
        /// <summary>
        /// Set only when ConectarODBC fails. A successful connect leaves the previous text in
        /// place.
        /// </summary>
        public string UltimoErrorODBC = "";
        // Ejecución del programa en curso (0 = ninguna).
        private long _idProgramaEjecucion = 0;
        // true cuando la ejecución la lanza el usuario desde la aplicación.
        public bool EjecucionManual = false;

        /// <summary>
        /// No connection is opened here. Only the connection record is loaded, and both connected
        /// flags start false until ConectarODBC or ConectarDestino succeed.
        /// </summary>
        public Importaciones(ConexionServidor oConexionServidor, int id_conexion)
        {
            this.conexionServidor = oConexionServidor;
            this.conexionObject = new Conexion(conexionServidor.Conexion.ConexionDB);
            this.conexionObject.GetById(id_conexion);
            this._isConnectedODBC = false;
            this._isConnectedDestino = false;
        }

        public bool isConnectedODBC
        {
            get
            {
                return this._isConnectedODBC;
            }
        }

        public bool isConnectedDestino
        {
            get
            {
                return this._isConnectedDestino;
            }
        }

        public string NombreEsquemaDestino
        {
            get
            {
                return this.esquema_destino;
            }
        }

        public string NombreTablaDestino
        {
            get
            {
                return this.tabla_destino;
            }
        }

        public string NombreEsquemaOrigen
        {
            get
            {
                return this.esquema_origen;
            }
        }
        public string NombreTablaOrigen
        {
            get
            {
                return this.tabla_origen;
            }
        }
        /// <summary>
        /// Importar updates the backing field during a run. Before any run it holds
        /// DateTime.MinValue, which this getter renders as 0001-01-01 00:00:00.
        /// </summary>
        public string FechaHoraUltimaImportacionVolcado
        {
            get
            {
                return this.fh_ultima_importacion_volcado.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>Conecta al destino (MySQL). Devuelve false si falla (leer UltimoErrorDestino).</summary>
        public bool ConectarDestino()
        {
            // Each call closes the previous destination connection and builds a fresh one in the
            // field.
            if (this.conexionDestino != null)
                try { this.conexionDestino.Desconectar(); } catch (Exception ex) { ImportadorLogger.Warning("Error al desconectar destino: " + ex.Message); }
            // The old connection was closed above, and a fresh object goes into the field even if
            // Conectar then fails. After a failure the field is not null but _isConnectedDestino
            // is false.
            this.conexionDestino = new ConexionDestino();
            try
            {
                // The appended options are MySQL client settings. AllowUserVariables permits
                // @variables in command text, which ImportacionProgramada needs for its SET
                // @id_programa statements. AllowLoadLocalInfile permits LOAD DATA LOCAL INFILE.
                this.conexionDestino.Conectar(conexionObject.getCadenaConexionDestino() + ";IgnoreCommandTransaction=true;AllowLoadLocalInfile=true;AllowUserVariables=true");
                this._isConnectedDestino = true;
                return true;
            }
            catch(Exception ex)
            {
                ImportadorLogger.Error("Error conectando destino.", ex);
                // Only this failure branch sets UltimoErrorDestino, and callers such as
                // EjecutarProgramasManual_DoWork read it after a false return.
                this.UltimoErrorDestino = ex.Message;
                this._isConnectedDestino = false;
                return false;
            }
        }

        /// <summary>
        /// Message of the last failed ConectarDestino. A later success does not clear it.
        /// </summary>
        public string UltimoErrorDestino { get; private set; }

        /// <summary>Comprueba si el conector nativo del origen está disponible (sin registrar la conexión).
        /// Devuelve "" si está disponible; si no, la causa concreta.</summary>
        public string ComprobarNativo()
        {
            try
            {
                // Builds a throwaway connection that is never stored in conexionODBC, so the check
                // leaves the instance's connection state untouched. An empty string means the
                // native connector opened and was closed again.
                string tipo = conexionObject.Driver.DriverTipo.Tipo;
                ConectorNativo.Proveedor prov = ConectorNativo.Seleccionar(tipo);
                if (prov == ConectorNativo.Proveedor.Odbc)
                    return "El tipo '" + tipo + "' no tiene conector nativo (solo ODBC).";
                string cn = conexionObject.getCadenaConexionNativa(prov);
                if (string.IsNullOrEmpty(cn))
                    return "No se pudo construir la cadena de conexión nativa.";
                Datos.ConexionODBC oc = new Datos.ConexionODBC(prov, cn);
                if (oc.Conectar())
                {
                    try { oc.Desconectar(); } catch { }
                    return "";
                }
                return "No se pudo conectar por el conector nativo (" + prov.ToString() + ").";
            }
            catch (System.Exception ex) { return "Error nativo: " + (ex.InnerException ?? ex).Message; }
        }

        /// <summary>Conecta al ORIGEN. Si el servidor tiene activos los conectores nativos y el tipo tiene uno,
        /// usa esa vía directa (sin puente ODBC); si falla cae a ODBC.
        /// Devuelve false si ninguna vía funciona (leer UltimoErrorODBC).</summary>
        public bool ConectarODBC()
        {
            // The type text chooses both the native provider and the ODBC dialect. The same object
            // is reused across calls until a native failure replaces it.
            string tipo = conexionObject.Driver.DriverTipo.Tipo;
            if (conexionODBC == null) conexionODBC = new ConexionODBC(tipo);

            ConectorNativo.Proveedor prov = ConectorNativo.Seleccionar(tipo);
            // The native route is tried only when the conectores_nativos setting is 1 and
            // Seleccionar returns a provider other than Odbc. A native connection string that
            // comes back empty skips straight to ODBC on the existing object.
            if (conexionServidor.getConfigAppInt("conectores_nativos", 0) == 1 && prov != ConectorNativo.Proveedor.Odbc)
            {
                string cnNativa = conexionObject.getCadenaConexionNativa(prov);
                if (!string.IsNullOrEmpty(cnNativa))
                {
                    try
                    {
                        conexionODBC.Proveedor = prov;          // antes de Conectar
                        if (conexionODBC.Conectar(cnNativa))
                        {
                            // The quoting characters come from the driver type and are set only
                            // after a successful connect. quote() and quoteSchema() depend on them
                            // for all source SQL built later.
                            conexionODBC.chO = conexionObject.Driver.DriverTipo.QuotingCharOpen;
                            conexionODBC.chC = conexionObject.Driver.DriverTipo.QuotingCharClose;
                            this._isConnectedODBC = true;
                            ImportadorLogger.Info("Origen conectado por conector NATIVO (" + prov.ToString() + ").");
                            return true;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A native exception is logged as a warning and is not returned. The code
                        // then falls through to ODBC, as it also does when Conectar simply returns
                        // false.
                        ImportadorLogger.Warning("Conector nativo (" + prov.ToString() + ") falló; se intenta ODBC. " + (ex.InnerException ?? ex).Message);
                    }
                    // fallback ODBC: recrea la conexión fresca para no arrastrar estado nativo
                    conexionODBC = new ConexionODBC(tipo);
                }
            }

            // The provider is set back to Odbc explicitly because the same object may earlier have
            // been given a native provider, for instance when the native connection string was
            // empty and no new object was built.
            conexionODBC.Proveedor = ConectorNativo.Proveedor.Odbc;
            string cadena = conexionObject.getCadenaConexionODBC();
            try
            {
                bool ok = conexionODBC.Conectar(cadena);
                if (!ok)
                {
                    this._isConnectedODBC = false;
                    // A false return without an exception still gets a readable message, through
                    // the driver-missing check or the generic ODBC text.
                    this.UltimoErrorODBC = MensajeFalloODBC(cadena, null);
                    return false;
                }
                conexionODBC.chO = conexionObject.Driver.DriverTipo.QuotingCharOpen;
                conexionODBC.chC = conexionObject.Driver.DriverTipo.QuotingCharClose;
                this._isConnectedODBC = true;
                return true;
            }
            catch (Exception ex)
            {
                this._isConnectedODBC = false;
                this.UltimoErrorODBC = MensajeFalloODBC(cadena, ex);
                ImportadorLogger.Error("Error ODBC al conectar. " + this.UltimoErrorODBC, ex);
                return false;
            }
        }

        /// <summary>Mensaje claro para fallos de conexión ODBC; si falta el driver,
        /// explica cómo instalar la versión adecuada.</summary>
        private string MensajeFalloODBC(string cadena, Exception ex)
        {
            // A missing-driver explanation for the connection string takes priority over the
            // exception text. Without one, the innermost exception message is used, or a generic
            // text when there is no exception.
            string aviso = OdbcDriverHelper.MensajeDriverFaltante(cadena);
            if (!string.IsNullOrEmpty(aviso))
                return aviso;
            return ex != null ? (ex.InnerException ?? ex).Message : "No se pudo conectar al origen por ODBC.";
        }

        /// <summary>
        /// Overload for normal phases. It never flags them as errors.
        /// </summary>
        private void FaseImportacion(ulong id_importacion, string fase)
        {
            FaseImportacion(id_importacion, fase, false);
        }

        /// <summary>Notifica la fase a la GUI (con tiempos parcial y total) y la guarda en la importación.</summary>
        private void FaseImportacion(ulong id_importacion, string fase, bool esError)
        {
            // Example: the timer started at 10:00:00, the previous phase was at 10:00:05 and the
            // time is now 10:00:07.3, giving "fase  · +2.3s (total 7.3s)". InvariantCulture keeps
            // the decimal point a dot whatever the machine locale.
            DateTime ahora = DateTime.Now;
            string texto = fase;
            if (_tImpInicio != default(DateTime))
            {
                double parcial = (ahora - _tFaseAnterior).TotalSeconds;
                double total = (ahora - _tImpInicio).TotalSeconds;
                texto = fase + "  · +" + parcial.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                      + "s (total " + total.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s)";
                _tFaseAnterior = ahora;
            }
            try
            {
                // Copying the event to a local before the null test keeps a handler removed on
                // another thread from causing a null call between the test and the invocation.
                System.Action<FaseInfo> handler = FaseNotificada;
                if (handler != null)
                    handler(new FaseInfo { IdImportacion = (long)id_importacion, IdVolcado = _ctxIdVol, Tabla = _ctxTabla, Texto = texto, EsError = esError, Fh = ahora });
            }
            catch { }
            try
            {
                // The text is cut to 250 characters before it is stored in the fase column, and it
                // is stored only when TieneColumnasMonitor reports that the columns exist. Errors
                // here are swallowed so a reporting problem cannot fail an import.
                string corto = (texto == null || texto.Length <= 250) ? texto : texto.Substring(0, 250);
                if (conexionServidor.TieneColumnasMonitor())
                    conexionServidor.updateImportacion(id_importacion, "fase", corto);
            }
            catch { }
        }

        /// <summary>Notifica a la GUI una línea de detalle (sin guardarla en la importación).</summary>
        private void DetalleImportacion(ulong id_importacion, string texto)
        {
            // Unlike FaseImportacion, it adds no timing and persists nothing. It is used for
            // progress lines that change every few seconds.
            try
            {
                System.Action<FaseInfo> handler = FaseNotificada;
                if (handler != null)
                    handler(new FaseInfo { IdImportacion = (long)id_importacion, IdVolcado = _ctxIdVol, Tabla = _ctxTabla, Texto = texto, EsError = false, Fh = DateTime.Now });
            }
            catch { }
        }

        /// <summary>
        /// Example: 50000 of 200000 rows written in 20 s gives 2500 reg/s, 25% and an ETA of
        /// 150000/2500 = 60 s, shown as "00:01:00". Below 0.5 s no rate or ETA is shown, and a
        /// total of -1 (count failed) gives "?" with no ETA.
        /// </summary>
        private string LineaProgreso(long hechas, long total, DateTime desde)
        {
            double segundos = (DateTime.Now - desde).TotalSeconds;
            long porSegundo = segundos > 0.5 ? (long)(hechas / segundos) : 0;
            string porcentaje = total > 0 ? (hechas * 100 / total).ToString() + "%" : "?";
            string eta = "";
            if (porSegundo > 0 && total > hechas)
                eta = " · ETA " + TimeSpan.FromSeconds((double)((total - hechas) / porSegundo)).ToString("hh\\:mm\\:ss");
            return "  escritas " + hechas + "/" + total + " (" + porcentaje + ")" + (porSegundo > 0 ? " · " + porSegundo + " reg/s" : "") + eta;
        }

        /// <summary>Desconecta explícitamente ODBC y destino (liberar handles/puerto).
        /// Idempotente y seguro de invocar aunque la conexión no se haya establecido.</summary>
        public void DesconectarTodo()
        {
            // Each side is closed only if it exists and is then set to null with its flag cleared,
            // so repeated calls do nothing further. Close errors are logged as warnings and not
            // rethrown.
            if (this.conexionODBC != null)
            {
                try { this.conexionODBC.Desconectar(); } catch (Exception ex) { ImportadorLogger.Warning("Error al desconectar ODBC: " + ex.Message); }
                this.conexionODBC = null;
                this._isConnectedODBC = false;
            }
            if (this.conexionDestino != null)
            {
                try { this.conexionDestino.Desconectar(); } catch (Exception ex) { ImportadorLogger.Warning("Error al desconectar destino: " + ex.Message); }
                this.conexionDestino = null;
                this._isConnectedDestino = false;
            }
        }

        /// <summary>Descubre todo el modelo con progreso en vivo. El upsert se hace dentro de una
        /// transacción (rollback si falla o se cancela). Devuelve true si completó.</summary>
        public bool Descubrir()
        {
            // Convenience overload with no progress callback and no cancellation.
            return Descubrir(null, null);
        }

        public bool Descubrir(Action<string> log, Func<bool> cancelRequested)
        {
            // Logging failures are swallowed so a broken callback cannot abort discovery. cancel
            // is false when no predicate is supplied.
            Action<string> say = delegate(string s) { if (log != null) { try { log(s); } catch { } } };
            Func<bool> cancel = delegate() { return cancelRequested != null && cancelRequested(); };

            bool result = true;
            ulong id_esquema, id_tabla, id_campo_tipo;
            string tipo_campo;
            // Cache of type name to catalogue id. New types are added to the cache as they are
            // inserted, so each new type gets one addCampoTipo call per run.
            Hashtable tipos = conexionServidor.getAllCamposTipos();

            say("Enumerando bases de datos del origen…");
            List<string> esquemas = new List<string>();
            // Schemas are enumerated before the catalogue transaction begins. A failure here
            // throws out of the method with no transaction opened.
            foreach (string es in conexionODBC.getEsquemas()) esquemas.Add(es);
            say(esquemas.Count + " base(s) encontradas. Iniciando descubrimiento (upsert, no borra)…");

            // Every upsert below happens in one catalogue transaction, so a cancellation, a zero
            // id or an exception undoes the whole run, not just the current schema.
            conexionServidor.Conexion.startTrans();
            try
            {
                int ei = 0;
                foreach (string nombre_esquema in esquemas)
                {
                    ei++;
                    if (cancel()) { say("CANCELADO por el usuario. Deshaciendo cambios…"); result = false; break; }
                    say("[" + ei + "/" + esquemas.Count + "] Base: " + nombre_esquema + " — enumerando tablas…");
                    // add* calls return 0 on failure. Any zero sets result false and breaks out of
                    // every loop level, which leads to the rollback below.
                    id_esquema = conexionServidor.addEsquema(conexionObject.Id.Value, nombre_esquema);
                    if (id_esquema == 0) { result = false; break; }

                    int nTablas = 0, nCampos = 0;
                    foreach (ConexionODBC.TablaDescubierta td in conexionODBC.getTablasDetalladas(nombre_esquema))
                    {
                        string nombre_tabla = td.Nombre;
                        if (cancel()) { say("CANCELADO por el usuario. Deshaciendo cambios…"); result = false; break; }
                        id_tabla = conexionServidor.addTabla(id_esquema, nombre_tabla, td.EsquemaSql, td.EsVista);
                        if (id_tabla == 0) { result = false; break; }
                        nTablas++;
                        DataTable camposDT = conexionODBC.getCampos(nombre_esquema, td.EsquemaSql, nombre_tabla);
                        foreach (DataRow campoRow in camposDT.Rows)
                        {
                            // The key is the DataType text with "(long)" appended for long
                            // columns, so the short and long forms of the same type become
                            // separate catalogue types. AnadirReporteVolcado and
                            // AnadirCampoCatalogo build the same key so their comparisons line up.
                            tipo_campo = campoRow["DataType"].ToString();
                            if ((bool)campoRow["IsLong"])
                                tipo_campo += "(long)";
                            if (tipos.ContainsKey(tipo_campo))
                                id_campo_tipo = (ulong)tipos[tipo_campo];
                            else
                            {
                                id_campo_tipo = conexionServidor.addCampoTipo(tipo_campo);
                                tipos.Add(tipo_campo, id_campo_tipo);
                            }
                            if (id_campo_tipo == 0) { result = false; break; }
                            // The direct casts expect the schema rows to carry bool IsKey and int
                            // ColumnSize. NumericPrecision is parsed from its text form.
                            ulong r = conexionServidor.addCampo(id_tabla,
                                campoRow["ColumnName"].ToString(),
                                id_campo_tipo,
                                (bool)campoRow["IsKey"],
                                (int)campoRow["ColumnSize"],
                                int.Parse(campoRow["NumericPrecision"].ToString()));
                            if (r == 0) { result = false; break; }
                            nCampos++;
                        }
                        // Inner breaks only leave their own loop, so result is checked again at
                        // each level to stop the outer loops too.
                        if (!result) break;
                    }
                    if (!result) break;
                    say("    → " + nombre_esquema + ": " + nTablas + " tabla(s), " + nCampos + " campo(s).");
                }
            }
            catch (Exception ex)
            {
                say("ERROR: " + (ex.InnerException ?? ex).Message);
                result = false;
            }

            if (result)
            {
                say("Confirmando cambios (commit)…");
                conexionServidor.Conexion.commitTrans();
                say("Descubrimiento completado.");
            }
            else
            {
                conexionServidor.Conexion.rollbackTrans();
                say("Cambios deshechos (rollback).");
            }
            return result;
        }

        /// <summary>
        /// Registers every source schema in one catalogue transaction and stops at the first zero
        /// id, which triggers a rollback of all schemas added in this call.
        /// </summary>
        public bool DescubrirEsquemas()
        {
            var result = true;
            this.conexionServidor.Conexion.startTrans();
            ulong id_esquema;
            foreach (String nombre_esquema in this.conexionODBC.getEsquemas())
            {
                id_esquema = this.conexionServidor.addEsquema(this.conexionObject.Id.Value, nombre_esquema);
                if (id_esquema == 0)
                {
                    result = false;
                    break;
                }
            }
            if (result)
            {
                this.conexionServidor.Conexion.commitTrans();
            }
            else
            {
                this.conexionServidor.Conexion.rollbackTrans();
            }
            return result;
        }

        /// <summary>
        /// esquemas maps schema name to catalogue id. The id is parsed from its text form, so any
        /// boxed numeric type works.
        /// </summary>
        public bool DescubrirTablas(Hashtable esquemas)
        {
            var result = true;
            this.conexionServidor.Conexion.startTrans();
            foreach (String nombre_esquema in esquemas.Keys)
            {
                // Alta masiva en UNA sola sentencia SQL.
                List<Datos.ConexionServidor.TablaBulk> tablas = new List<Datos.ConexionServidor.TablaBulk>();
                // All tables of a schema are collected first and sent in one addTablasBulk call. A
                // false return rolls back every schema processed in this call.
                foreach (ConexionODBC.TablaDescubierta td in this.conexionODBC.getTablasDetalladas(nombre_esquema))
                    tablas.Add(new Datos.ConexionServidor.TablaBulk { Nombre = td.Nombre, EsquemaSql = td.EsquemaSql, EsVista = td.EsVista });
                if (!this.conexionServidor.addTablasBulk(ulong.Parse(esquemas[nombre_esquema].ToString()), tablas))
                {
                    result = false;
                    break;
                }
            }
            if (result)
            {
                this.conexionServidor.Conexion.commitTrans();
            }
            else
            {
                this.conexionServidor.Conexion.rollbackTrans();
            }
            return result;
        }

        /// <summary>Re-descubre los campos de la tabla MAPEADA de un volcado y devuelve el reporte
        /// de diferencias: por cada campo, su estado respecto al modelo
        /// (MAPEADO / CAMBIO_TIPO / NUEVO / RETIRADO / FALTA_DESTINO) con el tipo origen, el tipo del modelo y el destino mapeado.</summary>
        public DataTable RedescubrirModelo(int id_volcado, Action<string> log = null)
        {
            // Single-dump version. It produces the same table layout as the connection-wide
            // report.
            DataTable reporte = NuevoReporteModelo();
            AnadirReporteVolcado(reporte, id_volcado, log);
            return reporte;
        }

        /// <summary>Re-descubre los campos de TODOS los volcados de una conexión en una única pasada,
        /// con log de progreso en vivo.</summary>
        public DataTable RedescubrirModeloConexion(int id_conexion, Action<string> log = null)
        {
            // Rows whose Id does not parse are skipped before the counter moves, so the last
            // "[n/total]" line can show n below total. A failing dump is logged and skipped, and
            // the report keeps the rows of all the others.
            DataTable reporte = NuevoReporteModelo();
            DataTable volcados = conexionServidor.getVolcadosByConexionView(id_conexion);
            int total = volcados.Rows.Count, hecho = 0;
            if (log != null) log("Re-descubriendo " + total + " volcado(s) de la conexión…");
            foreach (DataRow r in volcados.Rows)
            {
                int idv;
                if (!int.TryParse(r["Id"].ToString(), out idv)) continue;
                hecho++;
                if (log != null) log("[" + hecho + "/" + total + "] Volcado " + idv + "…");
                try { AnadirReporteVolcado(reporte, idv, log); }
                catch (System.Exception ev)
                {
                    ImportadorLogger.Warning("Re-descubrir modelo: error en volcado " + idv + ": " + ev.Message);
                    if (log != null) log("  ! error en volcado " + idv + ": " + ev.Message);
                }
            }
            if (log != null) log("Terminado. Filas en el reporte: " + reporte.Rows.Count + ".");
            return reporte;
        }

        private DataTable NuevoReporteModelo()
        {
            // Shared layout for both report entry points. Every row added by AnadirReporteVolcado
            // fills these columns.
            DataTable reporte = new DataTable();
            reporte.Columns.Add("id_volcado", typeof(int));
            reporte.Columns.Add("tabla", typeof(string));
            reporte.Columns.Add("campo_origen", typeof(string));
            reporte.Columns.Add("estado", typeof(string));        // MAPEADO, CAMBIO_TIPO, NUEVO, RETIRADO, FALTA_DESTINO
            reporte.Columns.Add("clave", typeof(string));        // PK / UNIQUE / avisos de cambio de PK / ""
            reporte.Columns.Add("tipo_origen", typeof(string));
            reporte.Columns.Add("tipo_modelo", typeof(string));
            reporte.Columns.Add("tipo_destino", typeof(string));
            reporte.Columns.Add("mapeado_como", typeof(string));
            DataColumn vacioCol = reporte.Columns.Add("vacio", typeof(bool));   // columna del origen vacía en todas las filas
            // Rows that never set vacio, such as RETIRADO rows, show false.
            vacioCol.DefaultValue = false;
            return reporte;
        }

        /// <summary>Nombres (case-insensitive) de las columnas del origen con TODOS los valores a NULL.
        /// Hace UN solo SELECT con los conteos NON-NULL de cada columna;
        /// si falla devuelve vacío sin afectar al resto del reporte.</summary>
        private HashSet<string> ColumnasVaciasOrigen(string esquema, string tabla, DataTable origenCols, Action<string> log)
        {
            // Case-insensitive set, so report lookups match names whatever the source casing.
            HashSet<string> vacias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (origenCols == null || origenCols.Rows.Count == 0) return vacias;
                // Example: columns A and B give "SELECT COUNT(*) AS c_total, COUNT(A) AS c_0,
                // COUNT(B) AS c_1 FROM schema.table". COUNT(column) counts only non-NULL values,
                // so a zero means every row is NULL.
                System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT COUNT(*) AS c_total");
                List<string[]> cols = new List<string[]>(); // alias -> nombre columna
                int i = 0;
                foreach (System.Data.DataRow r in origenCols.Rows)
                {
                    string nombre = r["ColumnName"].ToString();
                    if (string.IsNullOrEmpty(nombre)) continue;
                    string alias = "c_" + i;
                    sql.Append(", COUNT(" + conexionODBC.quote(nombre) + ") AS " + alias);
                    cols.Add(new string[] { alias, nombre });
                    i++;
                }
                sql.Append(" FROM " + conexionODBC.quoteSchema(esquema, tabla));
                if (log != null) log("  Analizando datos por columna en " + tabla + " (" + cols.Count + " columnas)…");
                DataTable d = conexionODBC.DataTableQuery(sql.ToString());
                // If the table has no rows, every COUNT(column) is 0 and all columns are reported
                // as empty.
                if (d.Rows.Count == 0) return vacias;
                foreach (string[] col in cols)
                {
                    long count = 0;
                    // A value that cannot be read or converted keeps count at 0, so that column is
                    // listed as empty.
                    try { count = Convert.ToInt64(d.Rows[0][col[0]]); } catch { }
                    if (count == 0) vacias.Add(col[1]);
                }
                if (log != null) log("  " + tabla + ": " + vacias.Count + " columna(s) vacía(s) de " + cols.Count + ".");
            }
            catch (System.Exception ex)
            {
                if (log != null) log("  (no se pudo analizar vacíos de " + tabla + ": " + ex.Message + ")");
            }
            return vacias;
        }

        /// <summary>Re-descubre los campos de la tabla MAPEADA de UN volcado y AÑADE AL DataTable el reporte
        /// de ese volcado: MAPEADO (coincide), CAMBIO_TIPO (tipo distinto), NUEVO (en origen y no en modelo),
        /// RETIRADO (en modelo y ya no está en origen) o FALTA_DESTINO. No borra nada del modelo.</summary>
        private void AnadirReporteVolcado(DataTable reporte, int id_volcado, Action<string> log = null)
        {
            // The model rows carry the source schema and table of the dump. With no mapped fields
            // there is nothing to compare, and the dump adds no rows at all, not even NUEVO ones.
            DataTable modelo = conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
            if (modelo.Rows.Count == 0) return;
            string esquema = modelo.Rows[0]["esquema"].ToString();   // esquema origen
            string tabla = modelo.Rows[0]["tabla"].ToString();       // tabla origen
            // tipo_catalogo is optional. Without it tipo_modelo is blank and CAMBIO_TIPO is never
            // reported, because the check needs a model type.
            bool tieneTipoMod = modelo.Columns.Contains("tipo_catalogo");

            // Esquema/tabla MySQL del volcado (para comprobar si el campo ya existe en destino).
            string tgtEsq = "", tgtTab = "";
            bool haveDestConn = false;
            try
            {
                DataTable voltg = conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
                if (voltg.Rows.Count == 1) { tgtEsq = voltg.Rows[0]["esquema_destino"].ToString(); tgtTab = voltg.Rows[0]["tabla_destino"].ToString(); }
                // FALTA_DESTINO is checked only when the destination is connected and the dump
                // names a target table. A failed lookup leaves haveDestConn false, so the column
                // check is skipped.
                haveDestConn = this.isConnectedDestino && this.conexionDestino != null && this.conexionDestino.Conexion != null && !string.IsNullOrEmpty(tgtTab);
            }
            catch { }

            // When the model lists a field twice, the first row wins. The dictionary is
            // case-insensitive, matching the source name comparison.
            Dictionary<string, DataRow> modPorCampo = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in modelo.Rows)
            {
                string cn = r["campo"].ToString();
                if (!modPorCampo.ContainsKey(cn)) modPorCampo.Add(cn, r);
            }

            DataTable origenCols = conexionODBC.getCampos(esquema, tabla);
            HashSet<string> procesados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The empty-column scan runs one extra query against the source. When it fails, the
            // set is simply empty and every row gets vacio false.
            HashSet<string> origenVacios = ColumnasVaciasOrigen(esquema, tabla, origenCols, log);
            bool tieneIsKey = origenCols.Columns.Contains("IsKey");
            bool tieneIsUnique = origenCols.Columns.Contains("IsUnique");

            foreach (DataRow campoOrigen in origenCols.Rows)
            {
                string nombre = campoOrigen["ColumnName"].ToString();
                string tipoOrigen = campoOrigen["DataType"].ToString();
                // The "(long)" suffix follows the rule Descubrir uses when it stores catalogue
                // types, so tipoOrigen can be compared directly with tipo_catalogo.
                if (origenCols.Columns.Contains("IsLong") && campoOrigen["IsLong"] != System.DBNull.Value && (bool)campoOrigen["IsLong"])
                    tipoOrigen += "(long)";
                // Every source column is recorded here so that the second loop can find model
                // fields that no longer appear in the source.
                procesados.Add(nombre);

                bool isKeyOrigen = tieneIsKey && campoOrigen["IsKey"] != System.DBNull.Value && (bool)campoOrigen["IsKey"];
                bool isUniqueOrigen = tieneIsUnique && campoOrigen["IsUnique"] != System.DBNull.Value && (bool)campoOrigen["IsUnique"];
                DataRow r = reporte.NewRow();
                r["id_volcado"] = id_volcado;
                r["tabla"] = tabla;
                r["campo_origen"] = nombre;
                r["tipo_origen"] = tipoOrigen;
                r["vacio"] = origenVacios.Contains(nombre);

                // Starting value for clave. The model branch below may replace it with a PK-change
                // warning.
                string clave = isKeyOrigen ? "PK" : (isUniqueOrigen ? "UNIQUE" : "");

                if (modPorCampo.ContainsKey(nombre))
                {
                    DataRow m = modPorCampo[nombre];
                    string tipoModelo = tieneTipoMod ? m["tipo_catalogo"].ToString() : "";
                    r["tipo_modelo"] = tipoModelo;
                    r["tipo_destino"] = m["campo_tipo"].ToString();
                    r["mapeado_como"] = m["nombre_campo_bd"].ToString();
                    // Example: model type "System.Int32" against source "System.Int64" gives
                    // CAMBIO_TIPO. Matching is case-insensitive, and a blank model type always
                    // counts as MAPEADO.
                    bool cambio = !string.IsNullOrEmpty(tipoModelo) &&
                        !string.Equals(tipoModelo, tipoOrigen, StringComparison.OrdinalIgnoreCase);
                    r["estado"] = cambio ? "CAMBIO_TIPO" : "MAPEADO";

                    // ¿el campo YA existe en la columna mapeada del destino real?
                    if (haveDestConn)
                    {
                        string dest = m["nombre_campo_bd"].ToString();
                        // FALTA_DESTINO overrides both MAPEADO and CAMBIO_TIPO whenever the mapped
                        // destination column is absent from the live table.
                        if (!string.IsNullOrEmpty(dest) && !ColumnaDestinoExiste(tgtEsq, tgtTab, dest))
                            r["estado"] = "FALTA_DESTINO";
                    }
                    // cambio/alta/baja de clave primaria respecto a la clave GUARDADA en el modelo.
                    string pkM = m.Table.Columns.Contains("IsKey") ? m["IsKey"].ToString().Trim().ToLower() : "";
                    // The model key flag may arrive as 1/0 or True/False text, so both spellings
                    // are accepted after trimming and lowering.
                    bool pkModelo = (pkM == "1" || pkM == "true");
                    if (isKeyOrigen && !pkModelo) clave = "PK (!) NUEVA (no en modelo)";        // pasa a ser PK en origen
                    else if (!isKeyOrigen && pkModelo) clave = "PK (!) QUITADA en origen";     // ya no es PK en origen
                }
                else
                {
                    // A source column missing from the model is suggested under its own name, with
                    // blank model and destination types.
                    r["estado"] = "NUEVO";
                    r["tipo_modelo"] = "";
                    r["tipo_destino"] = "";
                    r["mapeado_como"] = nombre;
                    if (isKeyOrigen) clave = "PK (!) NUEVA (campo nuevo)";      // campo nuevo como PK
                    else if (isUniqueOrigen) clave = "UNIQUE (campo nuevo)";
                }

                r["clave"] = clave;
                reporte.Rows.Add(r);
            }

            // campos que están en el modelo (mapeados) pero ya no aparecen en el origen
            foreach (KeyValuePair<string, DataRow> kv in modPorCampo)
            {
                // Only model fields never seen among the source columns get here. They are
                // reported as RETIRADO with their model and destination types, and nothing is
                // removed from the model.
                if (!procesados.Contains(kv.Key))
                {
                    DataRow r = reporte.NewRow();
                    r["id_volcado"] = id_volcado;
                    r["tabla"] = tabla;
                    r["campo_origen"] = kv.Key;
                    r["estado"] = "RETIRADO";
                    r["tipo_origen"] = "";
                    r["tipo_modelo"] = tieneTipoMod ? kv.Value["tipo_catalogo"].ToString() : "";
                    r["tipo_destino"] = kv.Value["campo_tipo"].ToString();
                    r["mapeado_como"] = kv.Value["nombre_campo_bd"].ToString();
                    // el modelo indica que era clave pero ya no existe en el origen
                    string pkR = kv.Value.Table.Columns.Contains("IsKey") ? kv.Value["IsKey"].ToString().Trim().ToLower() : "";
                    bool pkRetirado = (pkR == "1" || pkR == "true");
                    r["clave"] = pkRetirado ? "PK (!) (ya no en origen)" : "";
                    reporte.Rows.Add(r);
                }
            }
        }

        /// <summary>Añade el campo del origen al catálogo del modelo (si falta) y devuelve su id.</summary>
        private ulong AnadirCampoCatalogo(ulong id_tabla, string esquemaOrigen, string tablaOrigen, string campoNombre)
        {
            // Tipo/longitud/precisión del campo en origen (ODBC).
            DataTable camposOrigen = conexionODBC.getCampos(esquemaOrigen, tablaOrigen);
            // The source column is matched case-insensitively. If it no longer exists, 0 tells the
            // caller nothing was added.
            DataRow fila = null;
            foreach (DataRow r in camposOrigen.Rows)
                if (string.Equals(r["ColumnName"].ToString(), campoNombre, StringComparison.OrdinalIgnoreCase)) { fila = r; break; }
            if (fila == null) return 0;

            string tipo = fila["DataType"].ToString();
            if (camposOrigen.Columns.Contains("IsLong") && fila["IsLong"] != System.DBNull.Value && (bool)fila["IsLong"]) tipo += "(long)";
            Hashtable tipos = conexionServidor.getAllCamposTipos();
            // The catalogue type list is read fresh on every call. An unknown type is inserted,
            // and a zero id from that insert aborts.
            ulong id_campo_tipo = tipos.ContainsKey(tipo) ? (ulong)tipos[tipo] : conexionServidor.addCampoTipo(tipo);
            if (id_campo_tipo == 0) return 0;

            bool isKey = fila["IsKey"] != System.DBNull.Value && (bool)fila["IsKey"];
            int precision = 0, longitud = 0;
            // TryParse leaves 0 when the schema value is DBNull or not numeric, so missing size or
            // precision becomes 0.
            int.TryParse(fila["ColumnSize"].ToString(), out longitud);
            int.TryParse(fila["NumericPrecision"].ToString(), out precision);
            // The id that addCampo returns is not used. The id is read back by table and name, so
            // a field already in the catalogue yields its existing id.
            conexionServidor.addCampo(id_tabla, campoNombre, id_campo_tipo, isKey, longitud, precision);
            return conexionServidor.getCampoId(id_tabla, campoNombre);
        }

        /// <summary>Añade (o reutiliza) el campo del catálogo del modelo para el campo pedido del origen.</summary>
        public ulong AnadirCampoCatalogoPorVolcado(int id_volcado, string campoNombre)
        {
            // The dump's first mapped field gives the catalogue table id and the source schema and
            // table. A dump with no mapped fields returns 0.
            DataTable modelo = conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
            if (modelo.Rows.Count == 0) return 0;
            ulong id_tabla = Convert.ToUInt64(modelo.Rows[0]["id_tabla"]);
            string esquemaOrigen = modelo.Rows[0]["esquema"].ToString();
            string tablaOrigen = modelo.Rows[0]["tabla"].ToString();
            return AnadirCampoCatalogo(id_tabla, esquemaOrigen, tablaOrigen, campoNombre);
        }

        /// <summary>Mapea un campo del catálogo al volcado y AÑADE LA COLUMNA en MySQL si falta.
        /// Devuelve el mensaje de error si algo falla (null si todo bien).</summary>
        public string MapearCampoAVolcado(int id_volcado, string campoNombre, string nombreDestino)
        {
            // Three ordered steps: catalogue entry, dump mapping, then the physical column. A
            // failure at any step returns its message and skips the rest, and null comes only from
            // a successful AnadirColumnaDestino.
            if (string.IsNullOrWhiteSpace(nombreDestino)) nombreDestino = campoNombre;
            ulong id_campo = AnadirCampoCatalogoPorVolcado(id_volcado, campoNombre);
            if (id_campo == 0) return "No se pudo dar de alta '" + campoNombre + "' en el catálogo.";
            if (!conexionServidor.addCampoVolcado(id_volcado, (int)id_campo, nombreDestino))
                return "No se pudo mapear '" + campoNombre + "' al volcado.";
            // Que el MODELO sea real: si la columna no existe en MySQL, crearla ya.
            return AnadirColumnaDestino(id_volcado, nombreDestino);
        }

        /// <summary>Interpreta un valor (bool, 0/1, true/false) como booleano de forma
        /// independiente de la cultura. DBNull/vacío → false.</summary>
        public static bool EsVerdadero(object valor)
        {
            // Examples: true, 1, "1" and " TRUE " give true. false, 0, "yes", "" and DBNull give
            // false.
            if (valor == null || valor == System.DBNull.Value) return false;
            if (valor is bool) return (bool)valor;
            string s = valor.ToString().Trim();
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Construye la definición de columna MySQL (tipo + longitud) con reglas por tipo:
        /// los tipos sin longitud (date, int, text, json…) NO llevan longitud; datetime/time/timestamp
        /// aceptan 0–6 (microsegundos); el resto la del modelo.
        /// </summary>
        internal static string ConstruirDefColumna(string campoTipo, string longitud, string decimales)
        {
            // Trimming and lowering are used only for the lookups. The returned definition keeps
            // the caller's spelling of the type.
            string tipo = (campoTipo ?? "").Trim();
            string lt = tipo.ToLowerInvariant();
            bool tieneLong = !string.IsNullOrEmpty(longitud) && longitud != "0";

            // Estos tipos NO admiten longitud: DATE(n)/JSON(n)/TEXT(n)/INT(n)… rompen el ALTER.
            string[] sinLong = { "date","year","tinytext","text","mediumtext","longtext","tinyblob","blob","mediumblob","longblob","json","geometry","point","linestring","polygon","boolean","bool","tinyint","smallint","mediumint","int","integer","bigint" };
            // Temporales: solo fsp 0–6.
            string[] fsp = { "datetime", "time", "timestamp" };

            string def = tipo;
            // Examples: ("varchar","100","") gives varchar(100); ("decimal","18","2") gives
            // decimal(18,2); ("datetime","3","") gives datetime(3); ("datetime","10","") gives
            // datetime; ("int","11","") gives int. A length that is empty or "0" always gives the
            // bare type.
            if (tieneLong && Array.IndexOf(sinLong, lt) < 0)
            {
                if (Array.IndexOf(fsp, lt) >= 0)
                {
                    int f;
                    if (int.TryParse(longitud, out f) && f >= 0 && f <= 6)
                        def += "(" + f + ")";
                }
                else
                {
                    def += "(" + longitud;
                    if (!string.IsNullOrEmpty(decimales)) def += "," + decimales;
                    def += ")";
                }
            }
            return def;
        }

        /// <summary>
        /// Añade la columna real al destino MySQL si no existe, usando el tipo y longitud del modelo
        /// del volcado. Devuelve null si todo va bien, o un mensaje si falla.
        /// </summary>
        private string AnadirColumnaDestino(int id_volcado, string nombre_campo_bd)
        {
            // The dump row gives the destination schema and table. Any count other than exactly
            // one row returns a message without touching MySQL.
            DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (vol.Rows.Count != 1) return "No se encontró el volcado.";
            string esquema = vol.Rows[0]["esquema_destino"].ToString();
            string tabla = vol.Rows[0]["tabla_destino"].ToString();

            DataTable cols = conexionServidor.getCamposTiposMySQLByIdVolcado(id_volcado);
            DataRow rowc = null;
            foreach (DataRow r in cols.Rows)
            {
                // Normalised columns (campo_pk set) are skipped because their physical column is
                // the lookup id, not nombre_campo_bd.
                if (!r.IsNull("campo_pk")) continue;
                if (string.Equals(r["nombre_campo_bd"].ToString(), nombre_campo_bd, StringComparison.OrdinalIgnoreCase))
                { rowc = r; break; }
            }
            // A mapped field whose catalogue type has no MySQL equivalent does not appear in this
            // query, so it ends here with advice instead of an ALTER.
            if (rowc == null) return "Campo mapeado, pero su tipo no tiene equivalencia MySQL definida; use 'Crear tabla destino' o mapee el tipo manualmente.";
            string longitud = rowc["longitud"] == System.DBNull.Value ? "" : rowc["longitud"].ToString();
            string decimales = rowc["decimales"] == System.DBNull.Value ? "" : rowc["decimales"].ToString();

            // New columns are always nullable, so adding them to a table that already has rows
            // cannot fail for lack of values.
            string definicion = "`" + rowc["nombre_campo_bd"] + "` " + ConstruirDefColumna(rowc["campo_tipo"].ToString(), longitud, decimales) + " NULL";
            string sql = "ALTER TABLE `" + esquema + "`.`" + tabla + "` ADD COLUMN IF NOT EXISTS " + definicion + ";";
            try
            {
                conexionDestino.ExecuteNonQuery(sql, false);
                // Verificación: el ALTER puede no tener efecto sin lanzar error.
                if (!ColumnaDestinoExiste(esquema, tabla, rowc["nombre_campo_bd"].ToString()))
                {
                    string msgV = "La columna '" + rowc["nombre_campo_bd"] + "' NO existe en " + esquema + "." + tabla + " tras el ALTER.";
                    ImportadorLogger.Error(msgV + "\r\nSQL: " + sql, null);
                    return msgV + "\r\n  SQL: " + sql;
                }
                return null;
            }
            catch (System.Exception ex)
            {
                string msgEx = (ex.InnerException ?? ex).Message;
                ImportadorLogger.Error("Falló ALTER al añadir columna al modelo.\r\nSQL: " + sql, ex);
                return "Mapeado, pero falló el ALTER en destino (" + esquema + "." + tabla + "): " + msgEx + "\r\n  SQL: " + sql;
            }
        }

        /// <summary>¿Existe la columna en el destino real (MySQL)?</summary>
        private bool ColumnaDestinoExiste(string esquema, string tabla, string columna)
        {
            // Delegates to the type lookup, so any lookup error also reads as "column does not
            // exist".
            string t = GetTipoColumnaDestino(esquema, tabla, columna);
            return t != null ? true : false;
        }

        /// <summary>COLUMN_TYPE + IS_NULLABLE ("tipo|YES/NO") de esa columna en el MySQL de destino real,
        /// o null si no existe.</summary>
        private string GetTipoColumnaDestino(string esquema, string tabla, string columna)
        {
            try
            {
                // Single quotes are doubled in each name. A hit returns text such as
                // "varchar(255)|YES"; PlanificarCambioTipo splits it at the bar.
                string sqlc = "SELECT CONCAT(COLUMN_TYPE,'|',IS_NULLABLE) FROM information_schema.columns WHERE table_schema='"
                              + esquema.Replace("'", "''") + "' AND table_name='" + tabla.Replace("'", "''")
                              + "' AND column_name='" + columna.Replace("'", "''") + "' LIMIT 1";
                DbCommand c = conexionDestino.Conexion.ConexionDB.CreateCommand();
                c.CommandText = sqlc;
                DataTable d = conexionDestino.Conexion.ConexionDB.ExecuteDataTable(c);
                if (d != null && d.Rows.Count == 1 && d.Rows[0][0] != System.DBNull.Value) return d.Rows[0][0].ToString();
                return null;
            }
            catch { return null; }
        }

        /// <summary>Traduce la (primera) columna incremental del ORIGEN a su nombre en el DESTINO mapeado.
        /// Sin mapeo devuelve el nombre tal cual.</summary>
        private string ColumnaDestinoIncremental(int id_volcado, string incrementalCampo)
        {
            // Only the first of a comma-separated list is used. Example: "FechaMod, FechaAlta"
            // gives FechaMod, which is then swapped for its mapped destination name when one is
            // set.
            string columna = (incrementalCampo ?? "").Split(',')[0].Trim();
            if (string.IsNullOrEmpty(columna)) return columna;
            try
            {
                DataTable t = conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
                foreach (DataRow r in t.Rows)
                {
                    if (string.Equals(r["campo"].ToString(), columna, StringComparison.OrdinalIgnoreCase))
                    {
                        string d = r["nombre_campo_bd"].ToString();
                        return string.IsNullOrEmpty(d) ? columna : d;
                    }
                }
            }
            catch { }
            return columna;
        }

        /// <summary>
        /// Calcula el MAX(columna) menos el margen en minutos de la tabla DESTINO.
        /// Devuelve DateTime.MinValue si no se puede obtener (tabla vacía, columna inexistente, error, etc).
        /// </summary>
        /// <param name="esquema">Esquema destino</param>
        /// <param name="tabla">Tabla destino</param>
        /// <param name="columna">Columna fecha a maximizar (ya en nombre destino)</param>
        /// <param name="margenMinutos">Minutos de margen a restar del MAX</param>
        private DateTime GetMaxFechaIncrementalDestino(string esquema, string tabla, string columna, int margenMinutos)
        {
            // An empty column name, a missing column, an empty table and any error all return
            // MinValue, which makes Importar fall back to the catalogue's last start time.
            if (string.IsNullOrEmpty(columna)) return DateTime.MinValue;
            try
            {
                // Si la columna no existe en destino, se devuelve MinValue para seguir por el fallback.
                string tipo = GetTipoColumnaDestino(esquema, tabla, columna);
                if (tipo == null) return DateTime.MinValue;

                // Backticks are stripped from the names before quoting. Example: a MAX of 10:30
                // with the 5-minute margin returns 10:25 of the same day, so rows changed shortly
                // before the last load are read again.
                string sqlu = "SELECT DATE_SUB(MAX(`" + columna.Replace("`", "") + "`), INTERVAL " + margenMinutos + " MINUTE) FROM `" + esquema.Replace("`", "") + "`.`" + tabla.Replace("`", "") + "`";
                DbCommand c = conexionDestino.Conexion.ConexionDB.CreateCommand();
                c.CommandText = sqlu;
                DataTable d = conexionDestino.Conexion.ConexionDB.ExecuteDataTable(c);
                if (d != null && d.Rows.Count == 1 && d.Rows[0][0] != System.DBNull.Value && d.Rows[0][0].ToString() != "")
                    return Convert.ToDateTime(d.Rows[0][0]);
                return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("No se pudo calcular MAX incremental en destino (" + esquema + "." + tabla + "." + columna + "): " + ex.Message);
                return DateTime.MinValue;
            }
        }

        private static string CategoriaNet(string tipoNet)
        {
            // Tests run in order, which settles overlaps. "byte[]" is checked before "byte", so
            // System.Byte[] is binario while System.Byte is entero, and "char" is checked before
            // "int". Unmatched names give "otro", which PlanificarCambioTipo treats as "keep the
            // current type".
            string t = (tipoNet ?? "").ToLowerInvariant();
            if (t.Contains("byte[]")) return "binario";
            if (t.Contains("string") || t.Contains("guid") || t.Contains("char")) return "texto";
            if (t.Contains("int") || t.Contains("byte") || t.Contains("bool")) return "entero";
            if (t.Contains("decimal") || t.Contains("double") || t.Contains("single") || t.Contains("float")) return "decimal";
            if (t.Contains("date") || t.Contains("time")) return "fecha";
            return "otro";
        }

        private static string CategoriaMySQL(string tipoColumna)
        {
            // Only the text before the first parenthesis is compared. varchar(255) gives texto and
            // int(11) unsigned gives entero, while a type written without parentheses must match a
            // case label exactly.
            string t = (tipoColumna ?? "").ToLowerInvariant();
            int p = t.IndexOf('(');
            string b = (p >= 0 ? t.Substring(0, p) : t).Trim();
            switch (b)
            {
                case "char": case "varchar": case "tinytext": case "text": case "mediumtext": case "longtext": case "longtex": case "enum": case "set":
                    return "texto";
                case "tinyint": case "smallint": case "mediumint": case "int": case "integer": case "bigint": case "bit": case "bool": case "boolean":
                    return "entero";
                case "decimal": case "numeric": case "float": case "double": case "real":
                    return "decimal";
                case "date": case "datetime": case "timestamp": case "time": case "year":
                    return "fecha";
                case "binary": case "varbinary": case "tinyblob": case "blob": case "mediumblob": case "longblob":
                    return "binario";
                default:
                    return "otro";
            }
        }

        /// <summary>Plan de cambio de tipo de un campo mapeado del volcado.</summary>
        public class PlanCambioTipo
        {
            /// <summary>
            /// Built by PlanificarCambioTipo and passed unchanged to AplicarCambioTipo. Nothing
            /// runs until it is applied.
            /// </summary>
            public int IdVolcado;
            public string Campo;
            public string CampoDestino;
            public string Esquema;
            public string Tabla;
            /// <summary>
            /// Live COLUMN_TYPE from information_schema, or "(no existe)" when the column is
            /// missing.
            /// </summary>
            public string TipoActualDestino;
            public string TipoNetVivo;
            public string TipoPropuesto;
            /// <summary>
            /// When false, AplicarCambioTipo only updates the catalogue type. When true, SqlAlter
            /// runs first.
            /// </summary>
            public bool RequiereAlter;
            public string SqlAlter;
            public string Aviso;
            /// <summary>
            /// Taken from IS_NULLABLE = NO so that the MODIFY statement keeps the column NOT NULL.
            /// </summary>
            public bool NotNull;
        }

        /// <summary>Proyecta el cambio de tipo de un campo mapeado del volcado (solo lectura; no ejecuta nada).</summary>
        public PlanCambioTipo PlanificarCambioTipo(int id_volcado, string campoOrigen, string campoDestino, string tipoNetVivo)
        {
            // Campo names the source field, used for the catalogue update. CampoDestino names the
            // physical MySQL column, used in the ALTER.
            PlanCambioTipo p = new PlanCambioTipo
            {
                IdVolcado = id_volcado,
                Campo = campoOrigen,            // nombre en el ORIGEN (para el catálogo)
                CampoDestino = campoDestino,     // columna física en el DESTINO
                TipoNetVivo = tipoNetVivo,       // tipo devuelto AHORA por el origen
            };
            DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (vol.Rows.Count != 1) { p.Aviso = "No se encontró el volcado."; return p; }
            p.Esquema = vol.Rows[0]["esquema_destino"].ToString(); p.Tabla = vol.Rows[0]["tabla_destino"].ToString();

            // The live type comes from the destination server, not the catalogue, so the plan
            // reflects what the table holds now.
            string actualCol = GetTipoColumnaDestino(p.Esquema, p.Tabla, campoDestino);
            if (actualCol == null) { p.TipoActualDestino = "(no existe)"; p.RequiereAlter = false; p.Aviso = "La columna no existe en destino; usa 'Verificar/crear columnas destino'."; return p; }
            string[] partes = actualCol.Split('|');
            p.TipoActualDestino = partes[0];
            p.NotNull = partes.Length > 1 && partes[1].Trim().ToUpperInvariant() == "NO";

            // Si la categoría no cambia, se mantiene el tipo actual.
            string catNet = CategoriaNet(tipoNetVivo);
            string catMySQL = CategoriaMySQL(p.TipoActualDestino);
            // Example: destination varchar(50) is texto and the source now reports System.Int32,
            // which is entero. The categories differ, so a mapped MySQL type is looked up. Same
            // categories, or an unknown .NET type, keep the column as it is.
            if (catNet == "otro" || catNet == catMySQL)
            {
                p.TipoPropuesto = p.TipoActualDestino + "  (mantener)"; p.RequiereAlter = false;
                return p;
            }
            DataTable map = conexionServidor.getMapeoTipoMySQL(tipoNetVivo);
            if (map.Rows.Count != 1)
            {
                p.TipoPropuesto = p.TipoActualDestino + "  (mantener)"; p.RequiereAlter = false;
                p.Aviso = "Sin equivalencia MySQL para " + tipoNetVivo + "; se mantiene el tipo actual."; return p;
            }
            string tipoProp = map.Rows[0]["tipo_mysql"].ToString();
            // Los tipos con longitud usan 255 por defecto.
            string longProp = (map.Rows[0]["is_longitud_t"] != System.DBNull.Value && map.Rows[0]["is_longitud_t"].ToString() == "1") ? "255" : "";
            string decProp = map.Rows[0]["decimales"] == System.DBNull.Value ? "" : map.Rows[0]["decimales"].ToString();
            string definicion = ConstruirDefColumna(tipoProp, longProp, decProp);
            p.TipoPropuesto = definicion; p.RequiereAlter = true;
            // The ALTER keeps the current nullability, so a NOT NULL column stays NOT NULL under
            // its new type.
            p.SqlAlter = "ALTER TABLE `" + p.Esquema + "`.`" + p.Tabla + "` MODIFY COLUMN `" + campoDestino + "` " + definicion + (p.NotNull ? " NOT NULL" : " NULL") + ";";
            p.Aviso = "Cambio de categoría (" + catMySQL + " -> " + catNet + "): revisa posible pérdida de datos.";
            return p;
        }

        /// <summary>Aplica el plan: primero el ALTER en MySQL y, solo si va bien, actualiza el catálogo.
        /// Si el ALTER falla, el catálogo NO se toca y se devuelve el error con el SQL exacto ejecutado.</summary>
        public string AplicarCambioTipo(PlanCambioTipo plan)
        {
            // The order matters: a failed ALTER throws before the catalogue update, so the
            // catalogue never describes a type the table does not have.
            try
            {
                if (plan.RequiereAlter && !string.IsNullOrEmpty(plan.SqlAlter))
                {
                    if (!this.isConnectedDestino) return "Destino no conectado.";
                    this.conexionDestino.ExecuteNonQuery(plan.SqlAlter, false);
                }
                // A negative count is the catalogue failure signal. By then an ALTER may already
                // be applied, and the message says so.
                int n = conexionServidor.actualizarTipoCampoCatalogo(plan.IdVolcado, plan.Campo, plan.TipoNetVivo);
                if (n < 0) return "Falló actualizar el tipo en el catálogo" + (plan.RequiereAlter ? " (el ALTER sí se aplicó)." : ".");
                return null;
            }
            catch (Exception e)
            {
                string msg = (e.InnerException ?? e).Message;
                ImportadorLogger.Error("Error aplicando cambio de tipo.\r\nSQL: " + (plan.SqlAlter ?? "(solo catálogo)"), e);
                return msg + (plan.SqlAlter != null ? "\r\n  SQL: " + plan.SqlAlter : "");
            }
        }

        /// <summary>Comprueba en MySQL las columnas del volcado (no-PK) y crea las que falten con su tipo del modelo.</summary>
        public string CrearColumnasFaltantesVolcado(int id_volcado)
        {
            // Reports on the whole dump in one string. Individual failures are listed and do not
            // stop the remaining columns.
            DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (vol.Rows.Count != 1) return "No se encontró el volcado.";
            string esquema = vol.Rows[0]["esquema_destino"].ToString();
            string tabla = vol.Rows[0]["tabla_destino"].ToString();
            DataTable cols = conexionServidor.getCamposTiposMySQLByIdVolcado(id_volcado);
            int ya = 0, creadas = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (DataRow r in cols.Rows)
            {
                if (!r.IsNull("campo_pk")) continue;   // la PK se gestiona aparte
                string nombreBd = r["nombre_campo_bd"].ToString();
                if (string.IsNullOrEmpty(nombreBd)) continue;
                // Columns already present are only counted. AnadirColumnaDestino reloads the dump
                // and type rows for each missing column.
                if (ColumnaDestinoExiste(esquema, tabla, nombreBd)) { ya++; continue; }
                string msg = AnadirColumnaDestino(id_volcado, nombreBd);
                if (msg == null) creadas++;
                else sb.AppendLine(nombreBd + ": " + msg);
            }
            // Example result: "db.tab — columnas ya presentes: 5, creadas ahora: 2", followed by
            // one line per column that could not be created.
            string res = esquema + "." + tabla + " — columnas ya presentes: " + ya + ", creadas ahora: " + creadas;
            if (sb.Length > 0) res += "\r\nNO se pudieron crear:\r\n" + sb.ToString();
            return res;
        }

        /// <summary>
        /// Same field loop as Descubrir, limited to the given tables and without progress or
        /// cancellation. Everything runs in one catalogue transaction that rolls back at the first
        /// zero id.
        /// </summary>
        public bool DescubrirCampos(List<Tabla> tablas)
        {
            var result = true;
            String tipo_campo;
            ulong id_campo_tipo, id_tabla;
            Hashtable tipos;
            tipos = this.conexionServidor.getAllCamposTipos();
            this.conexionServidor.Conexion.startTrans();
            foreach (Tabla oTabla in tablas)
            {
                id_tabla = oTabla.id_tabla;
                // esquema_sql is passed so the source lookup can use the table's SQL-level schema,
                // which may differ from the catalogue's schema name.
                DataTable camposDT = this.conexionODBC.getCampos(oTabla.nombre_esquema, oTabla.esquema_sql, oTabla.nombre_tabla);
                foreach (DataRow campoRow in camposDT.Rows)
                {
                    tipo_campo = campoRow["DataType"].ToString();
                    if ((bool)campoRow["IsLong"])
                        tipo_campo += "(long)";
                    if (tipos.ContainsKey(tipo_campo))
                    {
                        id_campo_tipo = (ulong)(tipos[tipo_campo]);
                    }
                    else
                    {
                        id_campo_tipo = this.conexionServidor.addCampoTipo(tipo_campo);
                        tipos.Add(tipo_campo, id_campo_tipo);
                    }

                    if (id_campo_tipo != 0)
                    {
                        ulong r = this.conexionServidor.addCampo(
                            id_tabla,
                            campoRow["ColumnName"].ToString(),
                            id_campo_tipo,
                            (bool)campoRow["IsKey"],
                            (int)campoRow["ColumnSize"],
                            int.Parse(campoRow["NumericPrecision"].ToString())
                        );
                        if (r == 0)
                        {
                            result = false;
                            break;
                        }
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }
            if (result)
            {
                this.conexionServidor.Conexion.commitTrans();
            }
            else
            {
                this.conexionServidor.Conexion.rollbackTrans();
            }
            return result;
        }

        public bool ExisteTablaDestinoVolcado(int id_volcado)
        {
            // false when the dump row is missing. Otherwise the live destination connection
            // decides.
            DataTable volcados = this.conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (volcados.Rows.Count == 1)
            {
                string esquema = volcados.Rows[0]["esquema_destino"].ToString();
                string tabla = volcados.Rows[0]["tabla_destino"].ToString();

                return this.conexionDestino.ExisteTablaDestinoVolcado(esquema, tabla);
            }
            else
            {
                return false;
            }
        }

        /// <summary>Ficha rápida de una tabla del origen para la previsualización.</summary>
        public MetadatosTabla CalcularMetadatos(string esquema, string tabla)
        {
            // Read-only preview computed on the source. The three-argument overload lets the
            // caller pass the SQL-level schema.
            return this.conexionODBC.getMetadatosTabla(esquema, tabla);
        }

        public MetadatosTabla CalcularMetadatos(string esquema, string esquemaSql, string tabla)
        {
            return this.conexionODBC.getMetadatosTabla(esquema, esquemaSql, tabla);
        }

        /// <summary>Calcula la ficha en el origen y la guarda en caché.</summary>
        public MetadatosTabla CachearMetadatos(int id_tabla, string esquema, string tabla)
        {
            // Tables with no SQL-level schema recorded are treated as dbo.
            return this.CachearMetadatos(id_tabla, esquema, "dbo", tabla);
        }

        public MetadatosTabla CachearMetadatos(int id_tabla, string esquema, string esquemaSql, string tabla)
        {
            MetadatosTabla met = this.conexionODBC.getMetadatosTabla(esquema, esquemaSql, tabla);
            // Only a successfully computed result is cached, so a failed calculation never
            // overwrites a good cached entry. The caller still receives the result either way.
            if (met.Calculado) conexionServidor.upsertMetadatosCache(id_tabla, met);
            return met;
        }

        private static bool EsErrorDatosLargos(string msg)
        {
            // Recognises both the English and the Spanish server text for a value too long for its
            // column. InsertConAutoAncho widens only on these.
            return !string.IsNullOrEmpty(msg) && (msg.IndexOf("Data too long", StringComparison.OrdinalIgnoreCase) >= 0
                                               || msg.IndexOf("demasiado largos", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Escapa comillas simples de valores interpolados en SQL.
        private static string EscSql(string s)
        {
            // null becomes an empty string, so callers can interpolate values without a null
            // check.
            return (s ?? "").Replace("'", "''");
        }

        // Regex compilada a nivel de clase (se usa en cada error MySQL de auto-ensanchado).
        private static readonly Regex _reColDatosLargos = new Regex(@"(?:column|columna)\s+'([^']+)'", RegexOptions.IgnoreCase);

        /// <summary>ExecuteNonQuery con auto-ensanchado de columna destino si MySQL
        /// reporta "Data too long". El dato del origen nunca se trunca: se amplía la columna
        /// destino manteniendo charset/collation/nullability. Tope de 8 ampliaciones por INSERT.</summary>
        private int InsertConAutoAncho(string sql, string esquema, string tabla)
        {
            // Example: a batch hits "Data too long" on two columns in turn. Each failure widens
            // one column and resends the same statement. After eight widenings, or on any other
            // error, the exception is rethrown to the caller.
            int ampliaciones = 0;
            while (true)
            {
                try { return conexionDestino.ExecuteNonQuery(sql, true); }
                catch (Exception ex)
                {
                    string msg = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                    // Widening is attempted only for recognised messages and only while
                    // EnsancharColumnaDatosLargos succeeds, which ends the loop if a column cannot
                    // be widened further.
                    if (ampliaciones < 8 && EsErrorDatosLargos(msg) && EnsancharColumnaDatosLargos(esquema, tabla, msg))
                    {
                        ampliaciones++;
                        continue;   // reintento SOLO del INSERT
                    }
                    throw;
                }
            }
        }

        /// <summary>Extrae el nombre de columna del mensaje y la amplía en destino en escalera fija
        /// (VARCHAR(255)→(1000)→(4000)→TEXT), conservando charset/collation/NOT NULL y logueando el cambio.</summary>
        private bool EnsancharColumnaDatosLargos(string esquema, string tabla, string msg)
        {
            // Example: "Data too long for column 'Nombre' at row 3" gives Nombre. A message
            // without a quoted column name cannot be handled.
            Match m = _reColDatosLargos.Match(msg);
            if (!m.Success) return false;
            string col = m.Groups[1].Value;
            try
            {
                string where = "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA='" + EscSql(esquema) +
                               "' AND TABLE_NAME='" + EscSql(tabla) + "' AND COLUMN_NAME='" + EscSql(col) + "'";
                // The lookups are SELECTs: run them as text, as GetTipoColumnaDestino does.
                Func<string, object> escalar = q => { DbCommand c = conexionDestino.Conexion.ConexionDB.CreateCommand(); c.CommandText = q; return conexionDestino.Conexion.ConexionDB.ExecuteScalar(c); };
                object olen = escalar("SELECT CHARACTER_MAXIMUM_LENGTH " + where);
                // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types, so false is returned
                // and the original error reaches the caller.
                if (olen == null || olen == System.DBNull.Value) return false; // ya es TEXT/BLOB
                long current = Convert.ToInt64(olen);

                // Nullability
                object onull = escalar("SELECT IS_NULLABLE " + where);
                // IS_NULLABLE is read so that the MODIFY keeps a NOT NULL column NOT NULL. Any
                // other value, including a failed read, gives NULL.
                string nullStr = (onull != null && onull.ToString() == "NO") ? " NOT NULL" : " NULL";

                // Charset/collation (si los hay)
                object ocs = escalar("SELECT CHARACTER_SET_NAME " + where);
                object ocl = escalar("SELECT COLLATION_NAME " + where);
                string csSql = "";
                // Charset and collation are copied only when present. Without them the column
                // takes the table defaults.
                if (ocs != null && ocs != System.DBNull.Value && !string.IsNullOrEmpty(ocs.ToString()))
                {
                    csSql = " CHARACTER SET " + ocs.ToString();
                    if (ocl != null && ocl != System.DBNull.Value && !string.IsNullOrEmpty(ocl.ToString()))
                        csSql += " COLLATE " + ocl.ToString();
                }

                // Escalera fija
                string newType;
                // Examples: length 100 becomes VARCHAR(255), 255 becomes VARCHAR(1000), 3000
                // becomes VARCHAR(4000), 4000 or more becomes TEXT. Each call moves one step, so
                // InsertConAutoAncho's retry loop may call it several times for the same column.
                if (current < 255) newType = "VARCHAR(255)";
                else if (current < 1000) newType = "VARCHAR(1000)";
                else if (current < 4000) newType = "VARCHAR(4000)";
                else newType = "TEXT";

                conexionDestino.ExecuteNonQuery(
                    "ALTER TABLE `" + esquema + "`.`" + tabla + "` MODIFY `" + col + "` " + newType + csSql + nullStr, true);
                ImportadorLogger.Warning("Auto-ensanchada columna destino " + esquema + "." + tabla + "." + col + " -> " + newType + " (dato demasiado largo en origen).");
                return true;
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("No se pudo auto-ensanchar " + esquema + "." + tabla + "." + col + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>Recrea físicamente la tabla destino del volcado (CREATE SCHEMA si falta + DROP + CREATE),
        /// con su clave primaria y ROW_FORMAT=DYNAMIC. Devuelve false si el volcado no existe o no tiene campos.</summary>
        public bool GenerarTablaDestinoVolcado(int id_volcado)
        {
            // Example: key column id int and field nombre varchar(50) produce "`id` int NOT NULL
            // ,`nombre` varchar(50) NULL" followed by ", PRIMARY KEY (`id`)". The DROP runs before
            // the CREATE, so any rows already in the table are lost.
            List<String> pk = new List<String>() { };
            DataTable volcados, campos;

            // Obtenemos el volcado
            volcados = this.conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (volcados.Rows.Count == 1)
            {
                string esquema = volcados.Rows[0]["esquema_destino"].ToString();
                string tabla = volcados.Rows[0]["tabla_destino"].ToString();
                // One multi-statement script. A new schema gets latin1 with latin1_spanish_ci,
                // while an existing schema keeps its own defaults.
                string sql = "CREATE SCHEMA IF NOT EXISTS `" + esquema
                    + "` DEFAULT CHARACTER SET latin1 COLLATE latin1_spanish_ci;";
                sql += "DROP TABLE IF EXISTS `" + esquema + "`.`" + tabla + "`;";
                sql += "CREATE TABLE `" + esquema + "`.`" + tabla + "` (";
                // Obtenemos los campos en la BD de destino
                campos = this.conexionServidor.getCamposTiposMySQLByIdVolcado(id_volcado);
                if (campos.Rows.Count > 0)
                {
                    foreach (DataRow campoRow in campos.Rows)
                    {
                        // Si el campo es un campo normalizado (PK), lo ponemos como int.
                        if (!campoRow.IsNull("campo_pk"))
                        {
                            // Normalised columns hold the lookup id, so they are declared int
                            // regardless of the source type.
                            sql += "`" + campoRow["campo_pk"] + "` int";
                        }
                        else
                        {
                            // Tipo con longitud; ver ConstruirDefColumna para las reglas de date/json/time/etc.
                            string lon = campoRow["longitud"] == System.DBNull.Value ? "" : campoRow["longitud"].ToString();
                            string dec = campoRow["decimales"] == System.DBNull.Value ? "" : campoRow["decimales"].ToString();
                            sql += "`" + campoRow["nombre_campo_bd"]
                                 + "` " + ConstruirDefColumna(campoRow["campo_tipo"].ToString(), lon, dec);
                            // Boolean.Parse needs the text True or False, so IsKey must arrive as
                            // a bool value here. Key columns become NOT NULL and join the primary
                            // key in model order.
                            if (Boolean.Parse(campoRow["IsKey"].ToString()))
                            {
                                sql += " NOT";
                                pk.Add(campoRow["nombre_campo_bd"].ToString());
                            }
                        }
                        sql += " NULL ,";
                    }
                    // Removes the trailing comma left by the last column before the primary key
                    // clause and the closing parenthesis are added.
                    sql = sql.Substring(0, sql.Length - 1);
                    if (pk.Count > 0)
                    {
                        sql += ", PRIMARY KEY (";
                        foreach (String pk_campo in pk)
                        {
                            sql += "`" + pk_campo + "`, ";
                        }
                        sql = sql.Substring(0, sql.Length - 2);
                        sql += ")";
                    }
                    sql += ") ROW_FORMAT=DYNAMIC;";
                    // Both branches return true once the script has run, so only a thrown
                    // exception reports failure to the caller.
                    if (this.conexionDestino.ExecuteNonQuery(sql, false) > 0)
                    {
                        return true;
                    }
                    else
                    { return true; }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Crea una entrada en tabla "importaciones"
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <param name="id_programa">Id del programa en tabla "programas" cuando la llamada es de un programa, null cuando manual</param>
        /// <returns></returns>
        public ulong CrearImportacion(int id_volcado, int? id_programa = null)
        {
            // EjecucionManual is forwarded so the catalogue marks the import as manual or
            // scheduled.
            return this.conexionServidor.CrearImportacion(id_volcado, id_programa, this.EjecucionManual);
        }

        public int[] SeleccionarColumnasConDatos(int idVolcado)
        {
            // Returns {included, skipped as empty, total source columns}. Example: 12 columns of
            // which 3 are empty and 9 are mapped gives {9, 3, 12}.
            int incluidas = 0, omitidas = 0, total = 0;
            DataTable tabla = AnalizarColumnasVolcado(idVolcado, true);
            foreach (DataRow r in tabla.Rows)
            {
                total++;
                bool vacia = r["Vacia"] != System.DBNull.Value && Convert.ToBoolean(r["Vacia"]);
                if (vacia) { omitidas++; continue; }
                int idCampo; if (!int.TryParse(r["id_campo"].ToString(), out idCampo)) continue;
                string nombre = r["Columna"].ToString();
                // An unmapped column (id_campo 0) takes its catalogue id first; none skips it.
                if (idCampo == 0) idCampo = (int)AnadirCampoCatalogoPorVolcado(idVolcado, nombre);
                if (idCampo == 0) continue;
                // Only successful addCampoVolcado calls count as included. Columns that fail to
                // map still count in the total.
                if (this.conexionServidor.addCampoVolcado(idVolcado, idCampo, nombre)) incluidas++;
            }
            return new int[] { incluidas, omitidas, total };
        }

        public DataTable AnalizarColumnasVolcado(int idVolcado, bool origen)
        {
            // In source mode (origen true) the non-NULL counts come from the source table;
            // otherwise they come from the mapped destination columns. Both fill the same table
            // layout.
            DataTable t = new DataTable();
            t.Columns.Add("Incluir", typeof(bool));
            t.Columns.Add("id_campo", typeof(int));
            t.Columns.Add("Columna", typeof(string));
            t.Columns.Add("Con datos", typeof(long));
            t.Columns.Add("Total", typeof(long));
            t.Columns.Add("% relleno", typeof(double));
            t.Columns.Add("Vacia", typeof(bool));
            t.Columns.Add("en_volcado", typeof(bool));
            t.Columns.Add("PK", typeof(string));
            t.Columns.Add("Indice", typeof(string));
            t.Columns.Add("Long. recom.", typeof(object));

            // Info de PK de la tabla del volcado: "PK" si es simple, "PK<n>" si es compuesta.
            Dictionary<string, string> pkInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Example: a two-column key with orden_pk 1 and 2 is marked PK1 and PK2. A
                // single-column key, or a missing order, is marked just PK.
                DataTable pkt = conexionServidor.getPkInfoTablaDeVolcado(idVolcado);
                int pkTot = pkt.Rows.Count;
                foreach (DataRow rp in pkt.Rows)
                {
                    string nm = rp["nombre"].ToString();
                    int ordPk = 0; int.TryParse(rp["orden_pk"] == System.DBNull.Value ? "0" : rp["orden_pk"].ToString(), out ordPk);
                    pkInfo[nm] = (pkTot > 1 && ordPk > 0) ? "PK" + ordPk : "PK";
                }
            }
            catch { }   // sin PK o sin columna orden_pk: la marca queda vacía

            DataTable camposMod = conexionServidor.getCamposDestinoByIdVolcado(idVolcado);
            // Destination mode needs mapped fields to know which columns to count. Source mode
            // carries on and uses every source column.
            if (camposMod.Rows.Count == 0 && !origen) return t;

            List<string[]> pares = new List<string[]>(); // {alias, campo, id_campo, mapeado, alias_long}
            System.Text.StringBuilder sql = new System.Text.StringBuilder("SELECT COUNT(*) AS c_total");
            int i = 0;

            if (origen)
            {
                // Source mode connects on demand and throws instead of returning an empty result,
                // so callers can show the connection error.
                if (!this._isConnectedODBC && !ConectarODBC()) throw new Exception("No se pudo conectar al origen (ODBC).");
                string esquema, tabla;
                if (camposMod.Rows.Count > 0)
                {
                    esquema = camposMod.Rows[0]["esquema"].ToString();
                    tabla = camposMod.Rows[0]["tabla"].ToString();
                }
                else
                {
                    // With nothing mapped yet, the dump's own source table is used, so a new dump
                    // can still be analysed.
                    DataTable vol = conexionServidor.getOrigenVolcado(idVolcado);
                    if (vol.Rows.Count == 0) return t;
                    esquema = vol.Rows[0]["esquema"].ToString();
                    tabla = vol.Rows[0]["tabla"].ToString();
                }

                Dictionary<string, string> mapCampo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow rr in camposMod.Rows)
                {
                    string c = rr["campo"].ToString();
                    // Source column name to catalogue id for the fields already mapped. The first
                    // row wins for a repeated name.
                    if (!string.IsNullOrEmpty(c) && !mapCampo.ContainsKey(c)) mapCampo[c] = rr["id_campo"].ToString();
                }

                // Columnas y tipos declarados en origen
                DataTable dtInfo = null;
                try { dtInfo = conexionODBC.getCampos(esquema, tabla); }
                catch { dtInfo = null; }

                List<string> listaCampos = new List<string>();
                Dictionary<string, string> mapType = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (dtInfo != null)
                    foreach (DataRow rr in dtInfo.Rows)
                    {
                        string cc = rr["ColumnName"].ToString();
                        if (!string.IsNullOrEmpty(cc)) { listaCampos.Add(cc); mapType[cc] = rr["DataType"].ToString(); }
                    }
                // If the source schema cannot be read, the mapped names are counted instead, so
                // only mapped columns appear.
                if (listaCampos.Count == 0) foreach (string kk in mapCampo.Keys) listaCampos.Add(kk);

                string schemaSql = "dbo";
                try
                {
                    DataTable vTabla = conexionServidor.getOrigenVolcado(idVolcado);
                    if (vTabla.Rows.Count > 0 && vTabla.Columns.Contains("esquema_sql")
                        && !string.IsNullOrEmpty(vTabla.Rows[0]["esquema_sql"].ToString()))
                        schemaSql = vTabla.Rows[0]["esquema_sql"].ToString();
                }
                catch { }

                // Index membership is optional. Any failure leaves the Indice column blank.
                Dictionary<string, string> colsIndex = new Dictionary<string, string>();
                try { colsIndex = conexionODBC.getColumnasIndexadas(esquema, schemaSql, tabla); }
                catch { colsIndex = new Dictionary<string, string>(); }

                // Para tipos texto se pide además la longitud máxima real (longitud recomendada).
                foreach (string nombre in listaCampos)
                {
                    // Column i gets alias c_i for its count and, for text types when the dialect
                    // has a length expression, l_i for the longest value. Example: text column 0
                    // adds ", COUNT(x) AS c_0, <max length of x> AS l_0".
                    string alias = "c_" + i;
                    sql.Append(", COUNT(" + conexionODBC.quote(nombre) + ") AS " + alias);
                    string aliasL = "";
                    string tipoConnector = mapType.ContainsKey(nombre) ? mapType[nombre] : "";
                    bool esTexto = tipoConnector.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0
                                || tipoConnector.IndexOf("Char", StringComparison.OrdinalIgnoreCase) >= 0;
                    string exprLon = conexionODBC.ExprMaxLongitud(conexionODBC.quote(nombre));
                    if (esTexto && exprLon != "") { aliasL = "l_" + i; sql.Append(", " + exprLon + " AS " + aliasL); }
                    string idc = mapCampo.ContainsKey(nombre) ? mapCampo[nombre] : "0";
                    string mapeado = mapCampo.ContainsKey(nombre) ? "1" : "0";
                    pares.Add(new string[] { alias, nombre, idc, mapeado, aliasL });
                    i++;
                }
                string desde = " FROM " + conexionODBC.quoteSchema(esquema, tabla);
                sql.Append(desde);
                bool largosOk = true;
                DataTable dOri;
                // If the query with length expressions fails, the same query is rebuilt with
                // counts only, and the recommended lengths are left empty.
                try { dOri = conexionODBC.DataTableQuery(sql.ToString()); }
                catch
                {
                    // Si la consulta con longitudes falla, se repite solo con COUNT(col).
                    largosOk = false;
                    System.Text.StringBuilder sim = new System.Text.StringBuilder("SELECT COUNT(*) AS c_total");
                    foreach (string[] pq in pares) sim.Append(", COUNT(" + conexionODBC.quote(pq[1]) + ") AS " + pq[0]);
                    sim.Append(desde);
                    dOri = conexionODBC.DataTableQuery(sim.ToString());
                }
                if (dOri.Rows.Count == 0) return t;
                long total = Convert.ToInt64(dOri.Rows[0]["c_total"]);
                foreach (string[] p in pares)
                {
                    long cnt = 0; try { cnt = Convert.ToInt64(dOri.Rows[0][p[0]]); } catch { }
                    double pct = total > 0 ? Math.Round((cnt * 100.0) / total, 1) : 0;
                    bool preProc = p[3] == "1";
                    // A column is pre-ticked only if it is already mapped and has data. Unmapped
                    // columns show id_campo 0.
                    bool incluir = preProc && cnt > 0;
                    string pk = pkInfo.ContainsKey(p[1]) ? pkInfo[p[1]] : "";
                    string idxName = colsIndex.ContainsKey(p[1]) ? colsIndex[p[1]] : "";
                    object lr = System.DBNull.Value;
                    if (largosOk && p.Length > 4 && p[4] != "")
                    {
                        try { object ov = dOri.Rows[0][p[4]]; if (ov != null && ov != System.DBNull.Value) lr = Convert.ToInt64(ov); }
                        catch { }
                    }
                    // Values follow the column order declared at the top: Incluir, id_campo,
                    // Columna, counts, percentage, Vacia, en_volcado, PK, Indice and recommended
                    // length.
                    t.Rows.Add(incluir, int.Parse(p[2]), p[1], cnt, total, pct, cnt == 0, preProc, pk, idxName, lr);
                }
            }
            else
            {
                // Destination mode reads the live MySQL table, connecting on demand, and strips
                // backticks from names before quoting.
                if (!this._isConnectedDestino && !ConectarDestino()) throw new Exception("No se pudo conectar al destino.");
                DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", idVolcado.ToString());
                if (vol.Rows.Count == 0) return t;
                string esquema = vol.Rows[0]["esquema_destino"].ToString();
                string tabla = vol.Rows[0]["tabla_destino"].ToString();
                foreach (DataRow r in camposMod.Rows)
                {
                    string campo = r["nombre_campo_bd"].ToString();
                    if (string.IsNullOrEmpty(campo)) continue;
                    string alias = "c_" + i;
                    sql.Append(", COUNT(`" + campo.Replace("`", "") + "`) AS " + alias);
                    pares.Add(new string[] { alias, campo, r["id_campo"].ToString() });
                    i++;
                }
                sql.Append(" FROM `" + esquema.Replace("`", "") + "`.`" + tabla.Replace("`", "") + "`");
                DbCommand cmd = this.conexionDestino.Conexion.ConexionDB.CreateCommand();
                cmd.CommandText = sql.ToString();
                DataTable dDest = this.conexionDestino.Conexion.ConexionDB.ExecuteDataTable(cmd);
                if (dDest.Rows.Count == 0) return t;
                long total = Convert.ToInt64(dDest.Rows[0]["c_total"]);
                foreach (string[] p in pares)
                {
                    long cnt = Convert.ToInt64(dDest.Rows[0][p[0]]);
                    double pct = total > 0 ? Math.Round((cnt * 100.0) / total, 1) : 0;
                    string pk = pkInfo.ContainsKey(p[1]) ? pkInfo[p[1]] : "";
                    // Only the first nine columns are filled. Indice and recommended length stay
                    // null in destination mode, and every row counts as mapped.
                    t.Rows.Add(cnt > 0, int.Parse(p[2]), p[1], cnt, total, pct, cnt == 0, true, pk);
                }
            }
            return t;
        }

        /// <summary>
        /// Compara las CLAVES (PK/UNIQUE/índices) de la TABLA DE ORIGEN contra las de la TABLA DE DESTINO (MySQL).
        /// Una clave coincide si es del mismo tipo y tiene las MISMAS columnas una vez traducidas con el mapeo
        /// del volcado, aunque se llamen distinto.
        /// </summary>
        public List<ComparacionClave> CompararClavesVolcado(int idVolcado, out string aviso)
        {
            // Returns the compared keys and sets aviso for conditions the caller should show. A
            // missing dump or source connection returns an empty list with aviso explaining why.
            aviso = null;
            List<ComparacionClave> lista = new List<ComparacionClave>();
            DataTable vol = conexionServidor.getOrigenVolcado(idVolcado);
            if (vol.Rows.Count == 0) { aviso = "No se encontró el origen del volcado."; return lista; }
            string esquema = vol.Rows[0]["esquema"].ToString();
            string esquemaSql = vol.Columns.Contains("esquema_sql") ? vol.Rows[0]["esquema_sql"].ToString() : "dbo";
            string tabla = vol.Rows[0]["tabla"].ToString();

            DataTable dest = conexionServidor.getTableBy("volcados", "id_volcado", idVolcado);
            if (dest.Rows.Count == 0) { aviso = "Volcado no encontrado."; return lista; }
            string esquemaD = dest.Rows[0]["esquema_destino"].ToString();
            string tablaD = dest.Rows[0]["tabla_destino"].ToString();

            if (!this._isConnectedODBC && !ConectarODBC()) { aviso = "No se pudo conectar al origen (ODBC)."; return lista; }
            // A destination connection failure is ignored here. The destination keys come from the
            // catalogue connection through getKeysDestino.
            try { ConectarDestino(); } catch { }

            // Source keys can only be read from SQL Server, so only then are destination-only keys
            // marked as removable.
            bool origenSqlServer = conexionODBC.Tipo == "SQL Server";
            // mapeo ORIGEN -> DESTINO de las columnas del volcado
            Dictionary<string, string> colOrigenADest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Source-to-destination column names. Only pairs with both names set are used, and the
            // first pair wins for a source column.
            foreach (DataRow rm in conexionServidor.getMapeoCamposVolcado(idVolcado).Rows)
            {
                string cOri = Convert.ToString(rm["origen"]);
                string cDest = Convert.ToString(rm["destino"]);
                if (!string.IsNullOrEmpty(cOri) && !string.IsNullOrEmpty(cDest) && !colOrigenADest.ContainsKey(cOri))
                    colOrigenADest[cOri] = cDest;
            }

            List<ClaveTabla> origen = conexionODBC.getIndicesCompletos(esquema, esquemaSql, tabla);
            List<ClaveTabla> origenMapeada = new List<ClaveTabla>();
            List<string> sinMapeo = new List<string>();
            // A source key is compared only if every column it uses is mapped. Example: a key on
            // (A, B) with only A mapped is listed in aviso and never compared.
            foreach (ClaveTabla k in origen)
            {
                ClaveTabla kd = new ClaveTabla { Nombre = k.Nombre, EsPrimary = k.EsPrimary, EsUnica = k.EsUnica };
                bool todas = true;
                foreach (string col in k.Columnas)
                {
                    string dc;
                    if (colOrigenADest.TryGetValue(col, out dc)) kd.Columnas.Add(dc);
                    else { todas = false; break; }
                }
                if (todas) origenMapeada.Add(kd);
                else sinMapeo.Add(k.Nombre + " (" + k.ColumnasTexto() + ")");
            }

            // destino: claves vivas de la tabla MySQL
            List<ClaveTabla> destino = new List<ClaveTabla>();
            foreach (DataRow r in this.conexionServidor.getKeysDestino(esquemaD, tablaD).Rows)
            {
                ClaveTabla k = new ClaveTabla { Nombre = Convert.ToString(r["index_name"]) };
                string cols = Convert.ToString(r["cols"]);
                // The destination column list arrives as one comma-separated string and is split
                // back into names.
                k.Columnas = new List<string>(cols.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                // non_unique puede venir NULL: se trata como no única.
                int nu = r["non_unique"] == System.DBNull.Value ? 1 : Convert.ToInt32(r["non_unique"]);
                k.EsUnica = nu == 0;
                k.EsPrimary = Convert.ToInt32(r["es_primary"]) == 1;
                destino.Add(k);
            }

            HashSet<string> usadasDest = new HashSet<string>();
            foreach (ClaveTabla ko in origenMapeada)
            {
                // Keys match when their Firma() values are equal. Each destination key can match
                // at most one source key, so two identical source keys need two destination keys
                // to both show as Coincide.
                ClaveTabla kd = destino.FirstOrDefault(d => d.Firma() == ko.Firma() && !usadasDest.Contains(d.Nombre));
                ComparacionClave cc = new ComparacionClave
                {
                    Tipo = ko.Tipo(), Columnas = ko.ColumnasTexto(),
                    Origen = ko.Nombre + " (" + ko.ColumnasTexto() + ")",
                    EsquemaDestino = esquemaD, TablaDestino = tablaD,
                    ColumnasDestino = ko.Columnas, EsPrimary = ko.EsPrimary, EsUnica = ko.EsUnica,
                    NombreSugerido = NombreIndiceDestino(ko),
                };
                if (kd != null) { usadasDest.Add(kd.Nombre); cc.Estado = "Coincide"; cc.Destino = kd.Nombre + " (" + kd.ColumnasTexto() + ")"; cc.Accion = ""; }
                else { cc.Estado = "Falta en destino"; cc.Destino = ""; cc.Accion = "crear"; }
                lista.Add(cc);
            }
            // Destination keys left unmatched are listed too, marked for removal only when the
            // source is SQL Server.
            foreach (ClaveTabla kd in destino)
            {
                if (usadasDest.Contains(kd.Nombre)) continue;
                ComparacionClave cc = new ComparacionClave
                {
                    Estado = origenSqlServer ? "Sobra en destino" : "Solo en destino",
                    Tipo = kd.Tipo(), Columnas = kd.ColumnasTexto(), Origen = "",
                    Destino = kd.Nombre + " (" + kd.ColumnasTexto() + ")",
                    EsquemaDestino = esquemaD, TablaDestino = tablaD,
                    EsPrimary = kd.EsPrimary, EsUnica = kd.EsUnica, IndexDestino = kd.Nombre,
                    Accion = origenSqlServer ? "quitar" : "",
                };
                lista.Add(cc);   // solo queda en destino; si el origen no es SQL Server no se marca como sobrante
            }
            // A non-SQL-Server source takes precedence in aviso over unmapped-column keys.
            if (!origenSqlServer)
                aviso = "El origen es " + conexionODBC.Tipo + ": no se pueden leer sus índices (solo SQL Server). Solo se listan las claves del destino (sin marcar sobrantes).";
            else if (sinMapeo.Count > 0)
                aviso = sinMapeo.Count + " clave(s) de origen con columnas NO mapeadas en el volcado (no comparadas): " + string.Join("; ", sinMapeo);
            return lista;
        }

        private static string NombreIndiceDestino(ClaveTabla ko)
        {
            // Example: an unnamed key on columns A and "B c" gives idx_A_B_c. Characters outside
            // letters, digits and underscore become underscores, and the name is cut to 64
            // characters, the MySQL identifier limit.
            string n = ko.Nombre;
            if (string.IsNullOrWhiteSpace(n)) n = "idx_" + string.Join("_", ko.Columnas);
            n = Regex.Replace(n, @"[^0-9A-Za-z_]", "_");
            if (n.Length > 64) n = n.Substring(0, 64);
            return n;
        }

        /// <summary>Crea en el destino la clave que falta (PK o índice). Devuelve el mensaje de error o null si todo va bien.</summary>
        public string CrearClaveEnDestino(ComparacionClave c)
        {
            // The caller must pass a key whose destination columns were already translated. A
            // result of Falta en destino carries them.
            if (c == null || c.ColumnasDestino == null || c.ColumnasDestino.Count == 0) return "Clave sin columnas mapeadas.";
            try { ConectarDestino(); } catch { }
            string tab = "`" + c.EsquemaDestino + "`.`" + c.TablaDestino + "`";
            string cols = string.Join(", ", c.ColumnasDestino.Select(x => "`" + x + "`"));
            string sql;
            // The statement depends on the key kind: a primary key takes no name, while unique and
            // plain indexes use the suggested name.
            if (c.EsPrimary) sql = "ALTER TABLE " + tab + " ADD PRIMARY KEY (" + cols + ")";
            else if (c.EsUnica) sql = "ALTER TABLE " + tab + " ADD UNIQUE INDEX `" + c.NombreSugerido + "` (" + cols + ")";
            else sql = "ALTER TABLE " + tab + " ADD INDEX `" + c.NombreSugerido + "` (" + cols + ")";
            try { conexionDestino.ExecuteNonQuery(sql, false); ImportadorLogger.Info("Clave creada en destino: " + sql); return null; }
            catch (Exception e) { ImportadorLogger.Error("CrearClaveEnDestino: " + sql, e); return e.Message; }
        }

        /// <summary>Quita en el destino la clave que sobra (PK o índice). Devuelve el mensaje de error o null si todo va bien.</summary>
        public string QuitarClaveEnDestino(ComparacionClave c)
        {
            if (c == null) return "Sin datos.";
            try { ConectarDestino(); } catch { }
            string tab = "`" + c.EsquemaDestino + "`.`" + c.TablaDestino + "`";
            // A primary key is dropped without a name. Any other index is dropped by its live
            // destination name from the comparison.
            string sql = c.EsPrimary ? "ALTER TABLE " + tab + " DROP PRIMARY KEY" : "ALTER TABLE " + tab + " DROP INDEX `" + c.IndexDestino + "`";
            try { conexionDestino.ExecuteNonQuery(sql, false); ImportadorLogger.Info("Clave quitada en destino: " + sql); return null; }
            catch (Exception e) { ImportadorLogger.Error("QuitarClaveEnDestino: " + sql, e); return e.Message; }
        }

        /// <summary>Elimina físicamente en destino las columnas indicadas del volcado. Devuelve nº columnas eliminadas.</summary>
        public int EliminarColumnasDestino(int idVolcado, List<int> idCampos)
        {
            // Only fields of this dump whose ids are in the list are dropped, using their mapped
            // names. Failures are logged and left out of the returned count.
            if (idCampos == null || idCampos.Count == 0) return 0;
            if (!this._isConnectedDestino && !ConectarDestino()) throw new Exception("No se pudo conectar al destino.");
            DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", idVolcado.ToString());
            if (vol.Rows.Count == 0) return 0;
            string esquema = vol.Rows[0]["esquema_destino"].ToString();
            string tabla = vol.Rows[0]["tabla_destino"].ToString();
            DataTable campos = conexionServidor.getCamposDestinoByIdVolcado(idVolcado);
            HashSet<int> sel = new HashSet<int>(idCampos);
            int eliminadas = 0;
            foreach (DataRow r in campos.Rows)
            {
                int id; if (!int.TryParse(r["id_campo"].ToString(), out id) || !sel.Contains(id)) continue;
                string col = r["nombre_campo_bd"].ToString();
                if (string.IsNullOrEmpty(col)) continue;
                try
                {
                    this.conexionDestino.ExecuteNonQuery("ALTER TABLE `" + esquema.Replace("`", "") + "`.`" + tabla.Replace("`", "") + "` DROP COLUMN `" + col.Replace("`", "") + "`", true);
                    eliminadas++;
                }
                catch (Exception ex) { ImportadorLogger.Warning("No se pudo DROP COLUMN " + esquema + "." + tabla + "." + col + ": " + (ex.InnerException ?? ex).Message); }
            }
            return eliminadas;
        }

        /// <summary>
        /// Carga de datos de Origen a Destino
        /// </summary>
        /// <param name="id_importacion"></param>
        /// <param name="incrementalCampo">Campo(s) incrementales (separados por coma), null si no hay</param>
        /// <param name="incrementalTabla">Tabla incremental, null si no hay</param>
        /// <returns></returns>
        public bool Importar(ulong id_importacion, string incrementalCampo, string incrementalTabla)
        {
            DataTable dTabla, dCampos, dConfig;
            DbDataReader oReader = null;
            DbDataReader ReaderDeletes, ReaderPks, ReaderOrigenPk;
            Hashtable tipos_campos = new Hashtable();
            Hashtable vars = new Hashtable();
            Hashtable normalizaciones = new Hashtable();
            int id_volcado;
            bool result = true;
            bool cancelado = false;
            // Once finalizado is true, the finally block stops treating the run as unfinished, so
            // a completed run is not overwritten with Error.
            bool finalizado = false;     // true cuando ya se ha puesto fh_fin
            // Full reload mode. The table is emptied (whole or filtered), rows are plain-inserted
            // in larger batches, and the incremental filters and deletion mirroring are skipped.
            bool borradoPrevio = false;
            string cmd_insert, valores, cmd_origen, cmd_contar_origen, cmd_duplicate, cmd_destino_tmp, condicion_origen, condicion_borrado, formato_fecha;
            bool modoIncremental = false;
            string cadenafecha;
            string campos_s2 = "";
            // Holds the WITH cambios (...) prefix used in modoSage, where changes come from the
            // source table's _Bak history.
            string cte_cambios = "";
            bool modoSage = false;

            try
            {
                // The start time and in-progress state are written before anything can fail, so
                // even an early crash leaves a row that the finally block closes as Error.
                this.conexionServidor.updateImportacion(id_importacion, "fh_inicio", DateTime.Now);
                this.conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.EnProceso);

                dTabla = this.conexionServidor.getTableBy("importaciones", "id_importacion", id_importacion);

                bool deleteActivados = false;
                string delete_esquema_origen = null;
                string delete_tabla_origen = null;
                string delete_esquema_destino = null;
                string delete_tabla_destino = null;
                string delete_incremental_campo = incrementalCampo;
                string delete_incremental_tabla = incrementalTabla;
                string delete_campo_fecha = null;
                // Assumes the importaciones row exists. A missing row throws and is handled by the
                // outer catch.
                int id_volcado_local = int.Parse(dTabla.Rows[0]["id_volcado"].ToString());

                dTabla = this.conexionServidor.getTableBy("volcados", "id_volcado", id_volcado_local);
                // First pass over the dump, used only to choose how deletions are mirrored.
                // Statement building reads the dump again further down.
                if (dTabla.Rows.Count == 1)
                {
                    foreach (System.Data.DataRow crow in dTabla.Rows)
                    {
                        delete_esquema_destino = crow["esquema_destino"].ToString();
                        delete_tabla_destino = crow["tabla_destino"].ToString();
                        delete_campo_fecha = crow["campo_fecha_delete_origen"].ToString();
                        id_volcado_local = int.Parse(crow["id_volcado"].ToString());
                        // Modo "borrado previo": recarga completa, por volcado o forzado por la ejecución.
                        borradoPrevio = crow["borrado_previo"].ToString() == "1" || this.ForzarBorradoPrevio;
                    }

                    DataTable dCamposDelete = this.conexionServidor.getCamposDestinoByIdVolcado(id_volcado_local);
                    if (dCamposDelete.Rows.Count > 0)
                    {
                        delete_esquema_origen = dCamposDelete.Rows[0]["esquema"].ToString();
                        delete_tabla_origen = dCamposDelete.Rows[0]["tabla"].ToString();
                    }
                    // Deletion mirroring in modoSage needs an incremental table, so an empty one
                    // leaves it off.
                    if (delete_incremental_tabla != null && delete_incremental_tabla != "")
                        deleteActivados = true;
                }

                // Context for FaseInfo events, set before the first phase is reported.
                this._ctxIdImp = (long)id_importacion;
                this._ctxIdVol = id_volcado_local;
                this._ctxTabla = delete_tabla_destino;
                this._ultimoErrorVolcado = "";
                IniciarCronoFases();
                FaseImportacion(id_importacion, "Iniciando importación de " + delete_tabla_destino);

                // Espejo de borrados: modelo incremental Sage (tabla _Bak) o tabla _DELETED del origen.
                bool esTablaBak = !string.IsNullOrEmpty(delete_tabla_origen) && delete_tabla_origen.EndsWith("_Bak", StringComparison.OrdinalIgnoreCase);
                // modoSage is chosen only when deletions are active, this is not a full reload,
                // the source table is not itself a _Bak table, and the destination schema is one
                // of the two listed names. Without the history table the run drops the incremental
                // settings and does a full upsert copy.
                if (deleteActivados && !borradoPrevio && !esTablaBak && (delete_esquema_destino == "murano" || delete_esquema_destino == "gestoria"))
                {
                    if (!ExisteTablaBakOrigen(delete_esquema_origen, delete_tabla_origen))
                    {
                        ImportadorLogger.Warning("Volcado " + id_volcado_local + " (" + delete_tabla_destino + "): el ORIGEN no tiene la tabla histórico '" + delete_tabla_origen + "_Bak' que requiere el modelo incremental SAGE. Se IGNORA el incremental y se hace COPIA COMPLETA (upsert). Revisa 'incremental_tabla' del volcado.");
                        incrementalCampo = null;
                        incrementalTabla = null;
                        delete_incremental_campo = null;
                        delete_incremental_tabla = null;
                    }
                    else
                    {
                        // modoSage changes how the source SELECT is built below, and deletions
                        // recorded in the incremental table are mirrored before any rows are read.
                        modoSage = true;
                        FaseImportacion(id_importacion, "Buscando/propagando eliminados (Sage)");
                        QuitarDeletesTablasSage(delete_esquema_destino, delete_tabla_destino, delete_incremental_campo, delete_incremental_tabla, delete_campo_fecha, id_importacion, delete_esquema_origen, delete_tabla_origen, id_volcado_local);
                    }
                }
                else if (deleteActivados && borradoPrevio && !esTablaBak && (delete_esquema_destino == "murano" || delete_esquema_destino == "gestoria"))
                {
                    ImportadorLogger.Info("Volcado " + id_volcado_local + ": borrado_previo activo -> recarga COMPLETA; se omite el espejo de borrados Sage y el modo incremental.");
                }
                else if (!borradoPrevio)
                {
                    // Every other non-reload run tries the <table>_DELETED mirror, which itself
                    // returns unless the source is SQL Server and that table exists.
                    PropagarBorradosDeleted(delete_esquema_origen, delete_tabla_origen, delete_esquema_destino, delete_tabla_destino, id_volcado_local, id_importacion);
                }

                dTabla = this.conexionServidor.getTableBy("importaciones", "id_importacion", id_importacion);
                if (dTabla.Rows.Count == 1)
                {
                    // vars maps each "$name$" token to its row index in dConfig. Example: with
                    // variables desde and hasta it holds {"$desde$": 0, "$hasta$": 1}, and later
                    // lookups read the variable's kind and value from that row.
                    dConfig = this.conexionServidor.getTableBy("variables", null, null);
                    int i = 0;
                    foreach (System.Data.DataRow crow in dConfig.Rows)
                    {
                        vars.Add("$" + crow["nombre"].ToString() + "$", i);
                        i++;
                    }
                    id_volcado = int.Parse(dTabla.Rows[0]["id_volcado"].ToString());
                    // A missing destination table is created from the model before the dump row is
                    // read again.
                    if (!this.ExisteTablaDestinoVolcado(id_volcado)) this.GenerarTablaDestinoVolcado(id_volcado);

                    dTabla = this.conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
                    if (dTabla.Rows.Count == 1)
                    {
                        // Obtenemos esquema y tabla destino
                        this.esquema_destino = dTabla.Rows[0]["esquema_destino"].ToString();
                        this.tabla_destino = dTabla.Rows[0]["tabla_destino"].ToString();

                        // Forzado por la configuración del programa: recarga completa aunque el volcado esté en modo normal.
                        borradoPrevio = dTabla.Rows[0]["borrado_previo"].ToString() == "1" || this.ForzarBorradoPrevio;
                        // condicion_origen is optional. A missing or NULL value becomes "", which
                        // means no source filter.
                        condicion_origen = dTabla.Columns.Contains("condicion_origen") && dTabla.Rows[0]["condicion_origen"] != null && dTabla.Rows[0]["condicion_origen"] != DBNull.Value ? dTabla.Rows[0]["condicion_origen"].ToString() : "";

                        // Incremental mode needs both an incremental field and table and is off
                        // during a full reload.
                        if (!string.IsNullOrEmpty(incrementalCampo) && !string.IsNullOrEmpty(incrementalTabla) && !borradoPrevio)
                            modoIncremental = true;
                        else
                            modoIncremental = false;

                        if (result == true)
                        {
                            // Mapped fields in model order. This order fixes the SELECT list, the
                            // INSERT column list, the tipos_campos and normalizaciones indexes and
                            // the reader ordinals, so all four must be built in the same loop.
                            dCampos = this.conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
                            if (dCampos.Rows.Count > 0)
                            {
                                // Obtenemos esquema y tabla origen
                                this.esquema_origen = dCampos.Rows[0]["esquema"].ToString();
                                this.tabla_origen = dCampos.Rows[0]["tabla"].ToString();

                                cmd_insert = "INSERT INTO `" + esquema_destino + "`.`" + tabla_destino + "` (";
                                cmd_origen = "SELECT ";
                                cmd_contar_origen = "SELECT COUNT(*) FROM ";
                                cmd_duplicate = " ON DUPLICATE KEY UPDATE ";
                                cmd_destino_tmp = "DELETE FROM `" + esquema_destino + "`.`" + tabla_destino + "`";

                                int indiceCampo = 0;
                                foreach (DataRow campoRow in dCampos.Rows)
                                {
                                    // A normalised field is written as an int id in its campo_pk
                                    // column. Its values are collected in a Normalizacion keyed by
                                    // the same field index.
                                    if (!campoRow.IsNull("campo_pk"))
                                    {
                                        Normalizacion normalizacion = new Normalizacion(campoRow["tabla_normalizacion"].ToString(), campoRow["campo_pk"].ToString(), campoRow["campo_valor"].ToString());
                                        normalizaciones.Add(indiceCampo, normalizacion);
                                        cmd_insert += "`" + campoRow["campo_pk"].ToString() + "`, ";
                                        // Key columns stay out of the ON DUPLICATE KEY UPDATE
                                        // list. Example: id (key) and nombre give " ON DUPLICATE
                                        // KEY UPDATE `nombre` = VALUES(`nombre`),", and the
                                        // trailing comma is removed after the loop.
                                        if (Convert.ToUInt16(campoRow["IsKey"]) == 0)
                                            cmd_duplicate += "`" + campoRow["campo_pk"].ToString() + "` = VALUES(`" + campoRow["campo_pk"].ToString() + "`),";
                                        tipos_campos.Add(indiceCampo, "int");
                                    }
                                    else
                                    {
                                        cmd_insert += "`" + campoRow["nombre_campo_bd"].ToString() + "`, ";
                                        if (Convert.ToUInt16(campoRow["IsKey"]) == 0)
                                            cmd_duplicate += "`" + campoRow["nombre_campo_bd"].ToString() + "` = VALUES(`" + campoRow["nombre_campo_bd"].ToString() + "`),";
                                        tipos_campos.Add(indiceCampo, campoRow["campo_tipo"]);
                                    }
                                    // In modoSage the source table is aliased p, so columns get a
                                    // p. prefix and the count becomes COUNT(p.*).
                                    if (modoSage)
                                    {
                                        cmd_origen += "p." + conexionODBC.quote(campoRow["campo"].ToString()) + ", ";
                                        cmd_contar_origen = cmd_contar_origen.Replace("(*)", "(p.*)");
                                    }
                                    else
                                    {
                                        cmd_origen += conexionODBC.quote(campoRow["campo"].ToString()) + ", ";
                                    }
                                    // The s2-prefixed list is kept for the non-modoSage
                                    // incremental query, which replaces cmd_origen when the
                                    // incremental table is a different table.
                                    campos_s2 += "s2." + conexionODBC.quote(campoRow["campo"].ToString()) + ", ";
                                    indiceCampo++;
                                }

                                // modoSage adds three tracking columns to the destination and
                                // appends them after the mapped fields. Their tipos_campos entries
                                // continue the same index sequence.
                                if (modoSage)
                                {
                                    conexionDestino.ExecuteNonQuery("ALTER TABLE `" + esquema_destino + "`.`" + tabla_destino + "` ADD COLUMN IF NOT EXISTS `first_insert` datetime NULL; ", true);
                                    conexionDestino.ExecuteNonQuery("ALTER TABLE `" + esquema_destino + "`.`" + tabla_destino + "` ADD COLUMN IF NOT EXISTS `last_update` datetime NULL; ", true);
                                    conexionDestino.ExecuteNonQuery("ALTER TABLE `" + esquema_destino + "`.`" + tabla_destino + "` ADD COLUMN IF NOT EXISTS `sysGUID` varchar(36) NULL; ", true);
                                    tipos_campos.Add(indiceCampo, "first_insert");
                                    tipos_campos.Add(indiceCampo + 1, "last_update");
                                    tipos_campos.Add(indiceCampo + 2, "sysGUID");
                                    cmd_insert += "first_insert, last_update, sysGUID) VALUES ";
                                    // CONVERT style 121 gives "yyyy-mm-dd hh:mi:ss.mmm". Removing
                                    // the dashes, colons and space leaves a compact string of
                                    // digits with the milliseconds after a dot, which is written
                                    // into the datetime columns.
                                    cmd_origen += "REPLACE(REPLACE(REPLACE(CONVERT(VARCHAR, s.first_insert,121), '-',''),':',''),' ','') AS first_insert, REPLACE(REPLACE(REPLACE(CONVERT(VARCHAR, s.last_update, 121), '-', ''), ':', ''), ' ', '') AS last_update, s.sysGUID FROM ";
                                    cmd_origen += conexionODBC.quoteSchema(esquema_origen, tabla_origen) + " AS p";
                                    cmd_contar_origen += conexionODBC.quoteSchema(esquema_origen, tabla_origen) + " AS p";
                                }
                                else
                                {
                                    // Outside modoSage the trailing ", " of both lists is removed
                                    // here. In modoSage the tracking columns already close the
                                    // lists.
                                    cmd_insert = cmd_insert.Substring(0, cmd_insert.Length - 2) + ") VALUES ";
                                    cmd_origen = cmd_origen.Substring(0, cmd_origen.Length - 2) + " FROM ";
                                    cmd_origen += conexionODBC.quoteSchema(esquema_origen, tabla_origen);
                                    cmd_contar_origen += conexionODBC.quoteSchema(esquema_origen, tabla_origen);
                                }
                                campos_s2 = campos_s2.Remove(campos_s2.Length - 2);
                                cmd_duplicate = cmd_duplicate.Substring(0, cmd_duplicate.Length - 1);
                                // Starts as a copy of the raw condition. Only the date results of
                                // is_sql variables are substituted into it below, in MySQL format,
                                // because it runs on the destination during a full reload.
                                condicion_borrado = condicion_origen;

                                // Filters and incremental deletion are built only when there is a
                                // condition or incremental mode. Otherwise cmd_origen reads the
                                // whole table and cmd_destino_tmp keeps its unfiltered DELETE.
                                if (condicion_origen != "" | modoIncremental)
                                {
                                    MatchCollection matches = rgx_variable.Matches(condicion_origen ?? "");
                                    int rectificacionHoras = 0;
                                    // For a PostgreSQL source, a 2-hour correction is passed to
                                    // the catalogue fallback below.
                                    if (conexionODBC.Tipo == "PostgreSQL") rectificacionHoras = 2;

                                    // Threshold priority: an explicit
                                    // fh_inicial_importacion_volcado; then the destination MAX of
                                    // the incremental column minus the margin; then the
                                    // catalogue's last start for this dump.
                                    if (fh_inicial_importacion_volcado != DateTime.MinValue)
                                    {
                                        fh_ultima_importacion_volcado = fh_inicial_importacion_volcado;
                                    }
                                    else
                                    {
                                        // Umbral incremental: MAX de la columna incremental en destino (menos margen).
                                        string columnaIncremental = modoSage ? "last_update" : ColumnaDestinoIncremental(id_volcado, incrementalCampo);
                                        DateTime maxDestino = GetMaxFechaIncrementalDestino(esquema_destino, tabla_destino, columnaIncremental, MargenIncrementalMinutos);
                                        if (maxDestino != DateTime.MinValue)
                                        {
                                            fh_ultima_importacion_volcado = maxDestino;
                                        }
                                        else
                                        {
                                            fh_ultima_importacion_volcado = conexionServidor.getUltimaFechaHoraImportacion(id_volcado, id_importacion, false, rectificacionHoras);
                                            ImportadorLogger.Info("Volcado " + id_volcado + ": umbral incremental por MAX(" + columnaIncremental + ") en destino no disponible (columna ausente o tabla vacía); se usa MAX(fh_inicio) como fallback.");
                                        }
                                    }

                                    // SQL Server gets the unseparated date form, which it reads
                                    // the same way under any language setting. Other sources get
                                    // the dashed form.
                                    switch (conexionODBC.Tipo)
                                    {
                                        case "Mysql":
                                            formato_fecha = "yyyy-MM-dd HH:mm:ss.fff";
                                            break;
                                        case "SQL Server":
                                            formato_fecha = "yyyyMMdd HH:mm:ss.fff";
                                            break;
                                        default:
                                            formato_fecha = "yyyy-MM-dd HH:mm:ss.fff";
                                            break;
                                    }
                                    cadenafecha = fh_ultima_importacion_volcado.ToString(formato_fecha);

                                    // Sustitución de variables $nombre$ en la condición del origen
                                    if (matches.Count > 0)
                                    {
                                        foreach (Match match in matches)
                                        {
                                            string variable = match.Value;
                                            string valorVariable = "";
                                            if (vars.ContainsKey(variable))
                                            {
                                                int indiceVariable = int.Parse(vars[match.Value].ToString());
                                                if (int.Parse(dConfig.Rows[indiceVariable]["is_sql"].ToString()) == 1)
                                                {
                                                    DbCommand cmdVariable = conexionDestino.Conexion.ConexionDB.CreateCommand();
                                                    cmdVariable.CommandText = dConfig.Rows[indiceVariable]["valor"].ToString();
                                                    object resultadoVariable = conexionDestino.Conexion.ConexionDB.ExecuteScalar(cmdVariable);
                                                    // A date result is formatted in the source dialect
                                                    // for condicion_origen and in MySQL format for
                                                    // condicion_borrado, because the two run on
                                                    // different servers.
                                                    if (resultadoVariable is DateTime)
                                                    {
                                                        switch (conexionODBC.Tipo)
                                                        {
                                                            case "Mysql":
                                                                formato_fecha = "yyyy-MM-dd HH:mm:ss.fff";
                                                                break;
                                                            case "SQL Server":
                                                                formato_fecha = "yyyyMMdd HH:mm:ss.fff";
                                                                break;
                                                            default:
                                                                formato_fecha = "yyyy-MM-dd HH:mm:ss.fff";
                                                                break;
                                                        }
                                                        valorVariable = ((DateTime)resultadoVariable).ToString(formato_fecha);
                                                        condicion_borrado = condicion_borrado.Replace(variable, ((DateTime)resultadoVariable).ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                                    }
                                                    else
                                                    {
                                                        // A non-date result is taken by running the same
                                                        // query a second time and using its text.
                                                        valorVariable = conexionDestino.Conexion.ConexionDB.ExecuteScalar(cmdVariable).ToString();
                                                    }
                                                }
                                                else if (int.Parse(dConfig.Rows[indiceVariable]["is_exectime"].ToString()) == 1)
                                                {
                                                    try
                                                    {
                                                        // Example: a valor of NombreTablaDestino inserts the
                                                        // destination table name. A missing property or a
                                                        // null value leaves the value empty.
                                                        valorVariable = this.GetType().GetProperty(dConfig.Rows[indiceVariable]["valor"].ToString()).GetValue(this, null).ToString();
                                                    }
                                                    catch (Exception)
                                                    {
                                                        valorVariable = "";
                                                    }
                                                }
                                                else
                                                {
                                                    valorVariable = dConfig.Rows[indiceVariable]["valor"].ToString();
                                                }
                                                condicion_origen = condicion_origen.Replace(variable, valorVariable);
                                                this.conexionServidor.addImportacionVariable(id_importacion, int.Parse(dConfig.Rows[indiceVariable]["id_variable"].ToString()), valorVariable);
                                            }
                                        }
                                    }

                                    string whereIncremental = "";
                                    string condicionAnd = "";
                                    // "1", "0" and "" count as no condition. Otherwise the
                                    // condition is added to the non-modoSage SELECT and count, and
                                    // any incremental filter then joins it with AND instead of
                                    // starting a WHERE.
                                    if (condicion_origen != "1" && condicion_origen != "0" && condicion_origen != "" && condicion_origen != null)
                                    {
                                        if (!modoSage)
                                        {
                                            cmd_origen += " WHERE " + condicion_origen;
                                            cmd_contar_origen += " WHERE " + condicion_origen;
                                        }
                                        whereIncremental += " AND ";
                                        condicionAnd += condicion_origen + " AND ";
                                    }
                                    else
                                    {
                                        whereIncremental += " WHERE ";
                                    }
                                    // modoSage reads changes from the _Bak history through a
                                    // joined subquery over the cambios CTE, which is assembled
                                    // from this point on.
                                    if (modoSage)
                                    {
                                        cmd_origen += " JOIN (SELECT ";
                                        cmd_contar_origen += " JOIN (SELECT ";
                                        cte_cambios = "WITH cambios AS (SELECT ";
                                    }

                                    string join_campos = "";
                                    string campos_bak = "";
                                    string[] camposIncrementales = new string[0];
                                    if (incrementalCampo != null)
                                        camposIncrementales = incrementalCampo.Split(',');
                                    // First pass over the incremental fields. modoSage lists
                                    // c.field for the subquery's select list; otherwise equality
                                    // predicates s2.field = s.field are built for the
                                    // different-table join.
                                    foreach (string campoInc in camposIncrementales)
                                    {
                                        if (modoSage)
                                        {
                                            join_campos += " c." + campoInc.Trim() + ", ";
                                            campos_bak += "bak." + campoInc.Trim() + ", ";
                                        }
                                        else
                                        {
                                            join_campos += " s2." + campoInc.Trim() + " = s." + campoInc.Trim() + " AND ";
                                        }
                                    }

                                    if (modoSage)
                                    {
                                        // The subquery keeps only ROW_NUMBER 1 per key, which is
                                        // the latest change in the history.
                                        cmd_origen += join_campos + " c.first_insert, c.last_update, c.sysGUID FROM cambios AS c WHERE c.[ROW_NUMBER] = 1) AS S ON ";
                                        cmd_contar_origen += join_campos + " c.first_insert, c.last_update, c.sysGUID FROM cambios AS c WHERE c.[ROW_NUMBER] = 1) AS S ON ";
                                        cte_cambios += campos_bak + " FIRST_VALUE(bak.lsysDateInsert) OVER (PARTITION BY ";
                                        join_campos = "";
                                        campos_bak = "";
                                        // Second pass: join_campos becomes the ON predicate.
                                        // Example: fields A and B give "p.A = s.A AND p.B = s.B",
                                        // with the trailing " AND " cut off.
                                        foreach (string campoInc in camposIncrementales)
                                        {
                                            join_campos += " p." + campoInc.Trim() + " = s." + campoInc.Trim() + " AND ";
                                            campos_bak += "bak.[" + campoInc.Trim() + "], ";
                                        }
                                        join_campos = join_campos.Substring(0, join_campos.Length - 5);
                                        campos_bak = campos_bak.Substring(0, campos_bak.Length - 2);
                                        // For each key, FIRST_VALUE over the oldest change date
                                        // gives first_insert. last_update is the update date, or
                                        // the insert date when there is none. ROW_NUMBER ordered
                                        // by the newest change puts the latest row first.
                                        cte_cambios += campos_bak + " ORDER BY ISNULL(bak.lsysDateUpdate, bak.lsysDateInsert) ASC ) AS [first_insert], ISNULL(bak.lsysDateUpdate, bak.lsysDateInsert) AS [last_update], bak.sysGUID AS sysGUID, ROW_NUMBER() OVER (PARTITION BY ";
                                        campos_bak = "";
                                        foreach (string campoInc in camposIncrementales)
                                        {
                                            campos_bak += "[" + campoInc.Trim() + "], ";
                                        }
                                        campos_bak = campos_bak.Substring(0, campos_bak.Length - 2);
                                        // The CTE reads only history rows inserted or updated
                                        // after the threshold and not marked deleted.
                                        cte_cambios += campos_bak + " ORDER BY ISNULL(lsysDateUpdate, lsysDateInsert) DESC) AS [ROW_NUMBER] FROM " + conexionODBC.quoteSchema(esquema_origen, tabla_origen + "_Bak") + " AS bak WHERE ( bak.lsysDateUpdate > '" + cadenafecha + "' OR bak.lsysDateInsert > '" + cadenafecha + "' ) AND lsysDateDelete IS NULL) ";
                                    }

                                    bool mismaTabla = true;
                                    bool borrarIncremental = false;
                                    // Incremental filtering needs a known threshold. A MinValue
                                    // threshold means the source is read without a time filter and
                                    // no incremental deletion runs.
                                    if (modoIncremental && fh_ultima_importacion_volcado != DateTime.MinValue)
                                    {
                                        if (borradoPrevio)
                                        {
                                            borrarIncremental = false;
                                        }
                                        else
                                        {
                                            borrarIncremental = true;
                                            // Same table: the incremental columns are filtered
                                            // directly. Example: "FechaA,FechaB" gives "(FechaA >=
                                            // 'x' OR FechaB >= 'x')", and a single column gives
                                            // "Fecha >= 'x'".
                                            if (incrementalTabla == tabla_origen)
                                            {
                                                string filtroIncremental;
                                                if (incrementalCampo != null && incrementalCampo.IndexOf(',') >= 0)
                                                {
                                                    List<string> filtros = new List<string>();
                                                    foreach (string campoInc in incrementalCampo.Split(','))
                                                    {
                                                        string campoLimpio = campoInc.Trim();
                                                        if (campoLimpio != "")
                                                            filtros.Add(campoLimpio + " >= '" + cadenafecha + "'");
                                                    }
                                                    filtroIncremental = "(" + string.Join(" OR ", filtros) + ")";
                                                }
                                                else
                                                {
                                                    filtroIncremental = incrementalCampo + " >= '" + cadenafecha + "'";
                                                }
                                                cmd_origen += whereIncremental + filtroIncremental;
                                                if (!modoSage)
                                                    cmd_contar_origen += whereIncremental + filtroIncremental;
                                                mismaTabla = true;
                                            }
                                            else
                                            {
                                                if (modoSage)
                                                {
                                                    // modoSage: the ON clause closes the statement. The
                                                    // count reuses the text from the first FROM, and
                                                    // both queries get the CTE in front, counting
                                                    // distinct sysGUID values.
                                                    cmd_origen += join_campos + ";";
                                                    cmd_contar_origen = cmd_origen.Substring(cmd_origen.IndexOf("FROM"), cmd_origen.Length - cmd_origen.IndexOf("FROM"));
                                                    cmd_origen = cte_cambios + cmd_origen;
                                                    cmd_contar_origen = cte_cambios + "SELECT COUNT(DISTINCT s.sysGUID) " + cmd_contar_origen;
                                                }
                                                else
                                                {
                                                    // Other modes read from the incremental table: per
                                                    // key, the latest insert or update after the
                                                    // threshold, joined back to that exact row and
                                                    // skipping rows marked deleted. The select list is
                                                    // campos_s2 in model order, so reader ordinals still
                                                    // match the insert columns.
                                                    cmd_origen = "SELECT " + campos_s2 + " FROM ( SELECT " + incrementalCampo + ", MAX(ISNULL(lsysDateUpdate, lsysDateInsert)) AS a FROM " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " WHERE " + condicionAnd + " (lsysDateUpdate > '" + cadenafecha + "' OR lsysDateInsert > '" + cadenafecha + "') GROUP BY " + incrementalCampo + ") As s INNER JOIN " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " AS s2 ON " + join_campos + " (s2.lsysDateUpdate = s.a OR s2.lsysDateInsert = s.a) WHERE s2.lsysDateDelete IS NULL";
                                                    cmd_contar_origen = "SELECT COUNT(*) FROM ( SELECT " + incrementalCampo + ", MAX(ISNULL(lsysDateUpdate, lsysDateInsert)) AS a FROM " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " WHERE " + condicionAnd + " (lsysDateUpdate > '" + cadenafecha + "' OR lsysDateInsert > '" + cadenafecha + "') GROUP BY " + incrementalCampo + ") As s INNER JOIN " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " AS s2 ON " + join_campos + " (s2.lsysDateUpdate = s.a OR s2.lsysDateInsert = s.a) WHERE s2.lsysDateDelete IS NULL";
                                                }
                                                mismaTabla = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        borrarIncremental = false;
                                    }

                                    // Eliminación en destino de los registros borrados en origen (incremental)
                                    if (!modoSage)
                                    {
                                        if (borrarIncremental)
                                        {
                                            if (mismaTabla)
                                            {
                                                // Same-table incremental deletion. The destination
                                                // primary key column is read from
                                                // information_schema. The loop keeps the last row,
                                                // so a composite key ends up as its last column.
                                                string campo_pk_destino = "";
                                                string sqlDeletes = "SELECT k.column_name FROM information_schema.table_constraints t INNER JOIN information_schema.key_column_usage AS k ON k.constraint_name= t.constraint_name AND k.table_schema= t.table_schema AND k.table_name= t.table_name WHERE t.constraint_type = 'PRIMARY KEY' AND t.table_schema = '" + esquema_destino + "' AND t.table_name = '" + incrementalTabla + "'";
                                                DbCommand cmdPks = conexionDestino.Conexion.ConexionDB.CreateCommand();
                                                cmdPks.CommandText = sqlDeletes;
                                                cmdPks.CommandType = CommandType.Text;
                                                ReaderPks = conexionDestino.Conexion.ConexionDB.ExecuteReader(cmdPks);
                                                if (ReaderPks.HasRows)
                                                {
                                                    while (ReaderPks.Read())
                                                        campo_pk_destino = ReaderPks["column_name"].ToString();
                                                }
                                                ReaderPks.Close();
                                                if (campo_pk_destino != "")
                                                {
                                                    // Every source key is loaded into memory and
                                                    // compared as text with ordinal rules. These deletes
                                                    // run before the destination transaction is opened
                                                    // further down, so a later rollback does not bring
                                                    // the rows back.
                                                    sqlDeletes = "SELECT DISTINCT " + campo_pk_destino + " FROM " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla);
                                                    HashSet<string> clavesOrigen = new HashSet<string>(StringComparer.Ordinal);
                                                    ReaderOrigenPk = conexionODBC.DataReaderQuery(sqlDeletes);
                                                    while (ReaderOrigenPk.Read())
                                                    {
                                                        if (!ReaderOrigenPk.IsDBNull(0))
                                                            clavesOrigen.Add(ReaderOrigenPk[0].ToString());
                                                    }
                                                    ReaderOrigenPk.Close();
                                                    sqlDeletes = "SELECT DISTINCT " + campo_pk_destino + " FROM " + esquema_destino + "." + incrementalTabla;
                                                    DbCommand cmdDestinoPk = conexionDestino.Conexion.ConexionDB.CreateCommand();
                                                    cmdDestinoPk.CommandText = sqlDeletes;
                                                    cmdDestinoPk.CommandType = CommandType.Text;
                                                    // The keys are read in full first: the deletes below run on
                                                    // the same connection, which cannot hold an open reader.
                                                    DataTable clavesDestino = conexionDestino.Conexion.ConexionDB.ExecuteDataTable(cmdDestinoPk);
                                                    // Example: source keys {1,2,3} and destination keys
                                                    // {1,2,3,4} send a single "DELETE ... WHERE pk =
                                                    // '4'". Keys present on both sides are left alone.
                                                    cmd_destino_tmp += " WHERE " + campo_pk_destino + " = ";
                                                    foreach (DataRow filaClave in clavesDestino.Rows)
                                                    {
                                                        if (filaClave.IsNull(0)) continue;
                                                        string claveDestino = filaClave[0].ToString();
                                                        if (clavesOrigen.Contains(claveDestino)) continue;
                                                        try
                                                        {
                                                            // Backslashes and quotes are escaped because MySQL
                                                            // treats a backslash as an escape inside string
                                                            // literals.
                                                            conexionDestino.ExecuteNonQuery(cmd_destino_tmp + "'" + claveDestino.Replace("\\", "\\\\").Replace("'", "''") + "'", true);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ImportadorLogger.Warning("No se pudo eliminar registro incremental: " + ex.Message);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Console.WriteLine("Eliminando de tablas distintas");
                                                // Different tables: history rows marked deleted
                                                // whose latest event falls after the threshold.
                                                // Deletions get a window reaching two days before
                                                // the threshold.
                                                string sqlDeletes = "SELECT " + campos_s2 + " FROM ( SELECT " + incrementalCampo + ", MAX(ISNULL(lsysDateUpdate, ISNULL(lsysDateInsert, lsysDateDelete))) AS a FROM " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " WHERE " + condicionAnd + " (lsysDateUpdate > '" + cadenafecha + "' OR lsysDateInsert > '" + cadenafecha + "' OR lsysDateDelete > DATEADD(DAY, -2, '" + cadenafecha + "')) GROUP BY " + incrementalCampo + ") As s INNER JOIN " + conexionODBC.quoteSchema(esquema_origen, incrementalTabla) + " AS s2 ON " + join_campos + " (s2.lsysDateUpdate = s.a OR s2.lsysDateInsert = s.a OR s2.lsysDateDelete = s.a) WHERE s2.lsysDateDelete IS NOT NULL";
                                                ReaderDeletes = conexionODBC.DataReaderQuery(sqlDeletes);
                                                Console.WriteLine("Hay que eliminar " + ReaderDeletes.FieldCount + " elementos");
                                                if (ReaderDeletes.HasRows)
                                                {
                                                    // One DELETE per deleted row, matching every
                                                    // returned column by name. NULLs become IS NULL, and
                                                    // values that DateTime.TryParse accepts under the
                                                    // current culture are rewritten as yyyy-MM-dd
                                                    // HH:mm:ss.
                                                    while (ReaderDeletes.Read())
                                                    {
                                                        cmd_destino_tmp = "DELETE FROM `" + esquema_destino + "`.`" + tabla_destino + "` WHERE ";
                                                        for (int k = 0; k < ReaderDeletes.FieldCount; k++)
                                                        {
                                                            if (ReaderDeletes.IsDBNull(k))
                                                            {
                                                                cmd_destino_tmp += "`" + ReaderDeletes.GetName(k) + "` IS NULL AND ";
                                                            }
                                                            else
                                                            {
                                                                DateTime valorFecha;
                                                                if (DateTime.TryParse(ReaderDeletes[k].ToString(), out valorFecha))
                                                                    cmd_destino_tmp += "`" + ReaderDeletes.GetName(k) + "` = '" + valorFecha.ToString("yyyy-MM-dd HH:mm:ss") + "' AND ";
                                                                else
                                                                    cmd_destino_tmp += "`" + ReaderDeletes.GetName(k) + "` = '" + Convert.ToString(ReaderDeletes[k]).Replace("\\", "\\\\").Replace("'", "''") + "' AND ";
                                                            }
                                                        }
                                                        // Drops the trailing " AND " (5 characters) left by
                                                        // the last column.
                                                        cmd_destino_tmp = cmd_destino_tmp.Substring(0, cmd_destino_tmp.Length - 5);
                                                        try
                                                        {
                                                            conexionDestino.ExecuteNonQuery(cmd_destino_tmp, true);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ImportadorLogger.Warning("No se pudo eliminar registro incremental: " + ex.Message);
                                                        }
                                                    }
                                                }
                                                ReaderDeletes.Close();
                                            }
                                        }
                                    }

                                    if (borradoPrevio)
                                    {
                                        // Full reload. The whole destination table is deleted, or
                                        // only the part that condicion_borrado selects, with its
                                        // source field names turned into the destination ones.
                                        cmd_destino_tmp = "DELETE FROM `" + esquema_destino + "`.`" + tabla_destino + "`";
                                        // Field names are swapped by plain text replacement.
                                        // Example: a condition "Cod > 5" with Cod mapped to codigo
                                        // becomes "codigo > 5" for the destination DELETE.
                                        foreach (DataRow campoRow in dCampos.Rows)
                                        {
                                            if (campoRow["campo"].ToString() != campoRow["nombre_campo_bd"].ToString())
                                                condicion_borrado = condicion_borrado.Replace(campoRow["campo"].ToString(), campoRow["nombre_campo_bd"].ToString());
                                        }
                                        if (!string.IsNullOrWhiteSpace(condicion_borrado))
                                            cmd_destino_tmp += " WHERE " + condicion_borrado;
                                    }
                                }

                                Console.WriteLine("Pasamos a actualizar");
                                // valores accumulates "(...)," row tuples for the row-by-row path.
                                // Full reloads send batches of 1000 rows without the upsert
                                // clause, since the table was emptied; upserts send batches of
                                // 250.
                                valores = "";
                                int registros = 0;
                                string sufijoDuplicate = borradoPrevio ? "" : cmd_duplicate;
                                int tamLote = borradoPrevio ? 1000 : 250;
                                DateTime ultimoProgreso = DateTime.Now;
                                DateTime inicioEscritura = DateTime.Now;
                                try
                                {
                                    // The count is only for progress and registros_origen. If it
                                    // fails, totalOrigen stays -1, and the percentage and ETA are
                                    // shown as unknown.
                                    FaseImportacion(id_importacion, "Consultando origen (contando filas" + (modoIncremental ? " modificadas" : "") + ")…");
                                    int totalOrigen = -1;
                                    try
                                    {
                                        totalOrigen = int.Parse(conexionODBC.executeScalar(cmd_contar_origen).ToString());
                                        conexionServidor.updateImportacion(id_importacion, "registros_origen", totalOrigen);
                                        FaseImportacion(id_importacion, "Leídas " + totalOrigen + " filas del origen");
                                    }
                                    catch (Exception exCount)
                                    {
                                        ImportadorLogger.Info("[Importar] COUNT previo del origen falló (id_importacion=" + id_importacion + "); se continúa SIN conteo (no aborta el volcado). " + (exCount.InnerException ?? exCount).Message);
                                        FaseImportacion(id_importacion, "No se pudo contar el origen (timeout); se continúa por el lector incremental");
                                    }
                                    FaseImportacion(id_importacion, "Abriendo lector del origen…");
                                    // The reader is opened before the destination transaction
                                    // begins. Everything written after startTrans, including the
                                    // full-reload DELETE, is undone by the rollback paths.
                                    oReader = conexionODBC.DataReaderQuery(cmd_origen);
                                    conexionDestino.Conexion.ConexionDB.startTrans();
                                    FaseImportacion(id_importacion, borradoPrevio ? "Borrado previo + escritura en destino" : "Escribiendo en destino");
                                    if (borradoPrevio)
                                    {
                                        // Foreign key checks are disabled so the reload DELETE is
                                        // not blocked by referencing rows. The finally block turns
                                        // them back on.
                                        conexionDestino.ExecuteNonQuery("SET FOREIGN_KEY_CHECKS=0", true);
                                        DateTime inicioBorrado = DateTime.Now;
                                        conexionDestino.ExecuteNonQuery(cmd_destino_tmp, true);
                                        DetalleImportacion(id_importacion, "  borrado previo del destino en " + Math.Round((DateTime.Now - inicioBorrado).TotalSeconds, 1) + " s");
                                    }
                                    inicioEscritura = DateTime.Now;

                                    // The bulk path is used only when no field is normalised and
                                    // modoSage is off, because both of those need per-value
                                    // handling. Reader ordinal k maps to lote column k, named from
                                    // nombre_campo_bd in model order.
                                    if (!modoSage && normalizaciones.Count == 0 && oReader.HasRows)
                                    {
                                        // Carga masiva (bulk); en upsert se carga en una tabla temporal y se vuelca con ON DUPLICATE KEY.
                                        DataTable lote = new DataTable();
                                        foreach (DataRow campoRow in dCampos.Rows)
                                            lote.Columns.Add(campoRow["nombre_campo_bd"].ToString(), typeof(object));
                                        int numColumnas = lote.Columns.Count;
                                        // The temporary table name includes the import id. In
                                        // upsert mode rows are bulk-loaded there and then merged,
                                        // and CREATE ... AS SELECT ... WHERE 1=0 copies the
                                        // destination columns without any rows.
                                        string tablaTemporal = "tmp_bulk_" + id_importacion;
                                        string tablaCarga = tabla_destino;
                                        if (!borradoPrevio)
                                        {
                                            conexionDestino.ExecuteNonQuery("DROP TEMPORARY TABLE IF EXISTS `" + esquema_destino + "`.`" + tablaTemporal + "`", true);
                                            conexionDestino.ExecuteNonQuery("CREATE TEMPORARY TABLE `" + esquema_destino + "`.`" + tablaTemporal + "` AS SELECT * FROM `" + esquema_destino + "`.`" + tabla_destino + "` WHERE 1=0", true);
                                            tablaCarga = tablaTemporal;
                                        }
                                        while (oReader.Read())
                                        {
                                            // Service stop and GUI cancellation are checked before
                                            // every row, so a cancelled run stops within one row.
                                            if (ServiceStopRequested || (Worker != null && Worker.CancellationPending))
                                            {
                                                if (Arguments != null) Arguments.Cancel = true;
                                                result = false;
                                                cancelado = true;
                                                break;
                                            }
                                            object[] fila = new object[numColumnas];
                                            for (int k = 0; k < numColumnas; k++)
                                                fila[k] = oReader.IsDBNull(k) ? DBNull.Value : oReader.GetValue(k);
                                            lote.Rows.Add(fila);
                                            registros++;
                                            // Rows are flushed to the server every 20000 rows.
                                            // Progress is saved and reported at most once every
                                            // 1.5 s; for example 5000 of 20000 rows reports 25.
                                            if (lote.Rows.Count >= 20000)
                                            {
                                                conexionDestino.Conexion.ConexionDB.BulkInsert(lote, esquema_destino, tablaCarga);
                                                lote.Clear();
                                                if ((DateTime.Now - ultimoProgreso).TotalMilliseconds >= 1500)
                                                {
                                                    conexionServidor.updateImportacion(id_importacion, "registros_escritos", registros);
                                                    if (Worker != null && Arguments != null && totalOrigen > 0)
                                                        Worker.ReportProgress(registros * 100 / totalOrigen);
                                                    DetalleImportacion(id_importacion, LineaProgreso(registros, totalOrigen, inicioEscritura));
                                                    ultimoProgreso = DateTime.Now;
                                                }
                                            }
                                        }
                                        if (result && lote.Rows.Count > 0)
                                            conexionDestino.Conexion.ConexionDB.BulkInsert(lote, esquema_destino, tablaCarga);
                                        // The merge INSERT ... SELECT applies the same ON
                                        // DUPLICATE KEY UPDATE clause as the row-by-row path, so
                                        // existing keys get their non-key columns updated.
                                        if (result && !borradoPrevio)
                                        {
                                            string columnas = "";
                                            foreach (DataColumn col in lote.Columns)
                                                columnas += "`" + col.ColumnName + "`,";
                                            columnas = columnas.TrimEnd(',');
                                            conexionDestino.ExecuteNonQuery("INSERT INTO `" + esquema_destino + "`.`" + tabla_destino + "` (" + columnas + ") SELECT " + columnas + " FROM `" + esquema_destino + "`.`" + tablaTemporal + "`" + cmd_duplicate, true);
                                            conexionDestino.ExecuteNonQuery("DROP TEMPORARY TABLE IF EXISTS `" + esquema_destino + "`.`" + tablaTemporal + "`", true);
                                        }
                                        if (result)
                                            conexionServidor.updateImportacion(id_importacion, "registros_escritos", registros);
                                        oReader.Close();
                                        double segundos = Math.Max(0.001, (DateTime.Now - inicioEscritura).TotalSeconds);
                                        // Example: 100000 rows in 8 s reports 12500 reg/s. The 1
                                        // ms floor avoids dividing by zero.
                                        FaseImportacion(id_importacion, "Carga masiva (bulk) de " + registros + " filas" + (borradoPrevio ? " (recarga)" : " (upsert incremental)") + " en " + Math.Round(segundos, 1) + " s (" + (long)(registros / segundos) + " reg/s)");
                                    }
                                    else if (oReader.HasRows)
                                    {
                                        // Row-by-row path, used in modoSage or when normalisations
                                        // exist. Here only the service stop is checked per row;
                                        // GUI cancellation is checked once per batch.
                                        while (oReader.Read())
                                        {
                                            if (ServiceStopRequested)
                                            {
                                                result = false;
                                                cancelado = true;
                                                break;
                                            }
                                            valores += "(";
                                            for (int k = 0; k < oReader.VisibleFieldCount; k++)
                                            {
                                                if (normalizaciones.Contains(k))
                                                {
                                                    Normalizacion normalizacion = normalizaciones[k] as Normalizacion;
                                                    // A NULL is written as NULL, with no lookup id.
                                                    valores += oReader.IsDBNull(k) ? "NULL" : normalizacion.getValuePK(oReader.GetString(k)).ToString();
                                                    if (k < oReader.VisibleFieldCount - 1)
                                                        valores += ",";
                                                }
                                                else
                                                {
                                                    string tipoCampo = tipos_campos[k].ToString();
                                                    // A column whose type text names one of these system
                                                    // fields writes no value. sysGUID is treated the
                                                    // same way outside modoSage.
                                                    bool esCampoSistema = tipoCampo == "lsysUserInsert" || tipoCampo == "lsysDateInsert" || tipoCampo == "lsysUserUpdate" || tipoCampo == "lsysDateUpdate" || tipoCampo == "lsysUserDelete" || tipoCampo == "lsysDateDelete";
                                                    if (!modoSage && tipoCampo == "sysGUID")
                                                        esCampoSistema = true;
                                                    if (!esCampoSistema)
                                                    {
                                                        // The value is rendered as SQL text according to its
                                                        // destination type string, and a comma is added
                                                        // unless it is the last reader column.
                                                        valores += ConexionDB.getStringParseFromMySQLType(tipoCampo, oReader.GetValue(k));
                                                        if (k < oReader.VisibleFieldCount - 1)
                                                            valores += ",";
                                                    }
                                                }
                                            }
                                            valores += "),";
                                            registros++;
                                            // Every tamLote rows the trailing comma is removed and
                                            // one multi-row INSERT is sent. InsertConAutoAncho
                                            // widens too-narrow columns and resends before an
                                            // error is reported.
                                            if (registros % tamLote == 0)
                                            {
                                                if (Worker != null && Arguments != null && Worker.CancellationPending)
                                                {
                                                    Arguments.Cancel = true;
                                                    result = false;
                                                    cancelado = true;
                                                    break;
                                                }
                                                valores = valores.Substring(0, valores.Length - 1);
                                                try
                                                {
                                                    // An INSERT reporting fewer than one affected row
                                                    // also ends the run as a failure.
                                                    if (InsertConAutoAncho(cmd_insert + valores + sufijoDuplicate, esquema_destino, tabla_destino) < 1)
                                                    {
                                                        oReader.Close();
                                                        result = false;
                                                        break;
                                                    }
                                                    if ((DateTime.Now - ultimoProgreso).TotalMilliseconds >= 1500)
                                                    {
                                                        conexionServidor.updateImportacion(id_importacion, "registros_escritos", registros);
                                                        if (Worker != null && Arguments != null && totalOrigen > 0)
                                                            Worker.ReportProgress(registros * 100 / totalOrigen);
                                                        DetalleImportacion(id_importacion, LineaProgreso(registros, totalOrigen, inicioEscritura));
                                                        ultimoProgreso = DateTime.Now;
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The message is kept for mensaje_error and for the
                                                    // transient-error test in ImportarConReintentos.
                                                    _ultimoErrorVolcado = (ex.InnerException ?? ex).Message;
                                                    ImportadorLogger.Error("Error insertando lote de registros en destino.", ex);
                                                    result = false;
                                                    break;
                                                }
                                                // The buffer is cleared after each batch, so the
                                                // block after the loop sends only the rows that did
                                                // not fill a batch.
                                                valores = "";
                                            }
                                        }
                                    }
                                    oReader.Close();
                                }
                                catch (Exception ex)
                                {
                                    // Any read or write failure in the block lands here. Setting
                                    // oReader to null stops the finally block from closing it.
                                    oReader = null;
                                    _ultimoErrorVolcado = (ex.InnerException ?? ex).Message;
                                    ImportadorLogger.Error("Error leyendo resultados ODBC.", ex);
                                    result = false;
                                }

                                // Sends the rows left over after the last full batch, if any,
                                // then writes the lookup tables and the count.
                                if (registros > 0 & result)
                                {
                                    try
                                    {
                                        // A remainder shorter than two characters means nothing is
                                        // left to send. In the bulk path valores stays empty, so
                                        // only the normalisation tables and the count are written.
                                        if (valores.Length > 1 && InsertConAutoAncho(cmd_insert + valores.Substring(0, valores.Length - 1) + sufijoDuplicate, esquema_destino, tabla_destino) < 1)
                                        {
                                            result = false;
                                        }
                                        else
                                        {
                                            // Tablas de normalización
                                            foreach (Normalizacion normalizacion in normalizaciones.Values)
                                            {
                                                // Lookup tables are written only after all rows,
                                                // once every distinct value has its id. Example:
                                                // values "A" and "B" produce "(1, 'A'), (2, 'B')",
                                                // upserted into a utf8 table.
                                                string sqlCrear = "CREATE TABLE IF NOT EXISTS `" + esquema_destino + "`.`" + normalizacion.nombre_table + "` (`" + normalizacion.campo_pk + "` int NOT NULL ,`" + normalizacion.campo_valor + "`  varchar(255) NULL , PRIMARY KEY (`" + normalizacion.campo_pk + "`)) DEFAULT CHARACTER SET utf8 COLLATE utf8_general_ci;";
                                                string sqlInsertar = "INSERT INTO `" + esquema_destino + "`.`" + normalizacion.nombre_table + "` (" + normalizacion.campo_pk + ", " + normalizacion.campo_valor + ") VALUES ";
                                                string sqlValores = "";
                                                string sqlDuplicado = " ON DUPLICATE KEY UPDATE `" + normalizacion.campo_pk + "` = VALUES(`" + normalizacion.campo_pk + "`),`" + normalizacion.campo_valor + "` = VALUES(`" + normalizacion.campo_valor + "`)";
                                                for (int j = 1; j < normalizacion.resultados.Keys.Count + 1; j++)
                                                {
                                                    sqlValores += "(" + j + ", '" + Convert.ToString(normalizacion.resultados[j]).Replace("\\", "\\\\").Replace("'", "''") + "')";
                                                    if (j != normalizacion.resultados.Keys.Count)
                                                        sqlValores += ", ";
                                                }
                                                conexionDestino.ExecuteNonQuery(sqlCrear + sqlInsertar + sqlValores + sqlDuplicado, false);
                                            }
                                            conexionServidor.updateImportacion(id_importacion, "registros_escritos", registros);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        result = false;
                                        _ultimoErrorVolcado = (ex.InnerException ?? ex).Message;
                                        ImportadorLogger.Error("Error en el volcado final de registros.", ex);
                                    }
                                }
                            }
                            else
                            {
                                // A dump with no mapped fields cannot build any statements and
                                // ends as an error.
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }

                DataTable dVolcado = this.conexionServidor.getTableBy("volcados", "id_volcado", dTabla.Rows[0]["id_volcado"].ToString());
                if (result)
                {
                    // The destination transaction is committed before the procedure runs, so a
                    // failing procedure cannot undo the loaded data. Such a run ends in
                    // FalloProcedimiento and still returns true.
                    conexionDestino.Conexion.ConexionDB.commitTrans();
                    conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.Correcto);
                    if (!string.IsNullOrEmpty(dVolcado.Rows[0]["procedimiento"].ToString()))
                    {
                        FaseImportacion(id_importacion, "Ejecutando procedimiento");
                        try
                        {
                            conexionDestino.ExecuteScalar(dVolcado.Rows[0]["procedimiento"].ToString());
                        }
                        catch (Exception ex)
                        {
                            string msgProc = (ex.InnerException ?? ex).Message;
                            conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.FalloProcedimiento);
                            if (conexionServidor.TieneColumnasMonitor())
                            {
                                try { conexionServidor.updateImportacion(id_importacion, "mensaje_error", "Sync OK, fallo procedimiento: " + msgProc); } catch { }
                            }
                            FaseImportacion(id_importacion, "Fallo procedimiento: " + msgProc, true);
                            ImportadorLogger.Error("Procedimiento posterior falló (id_importacion=" + id_importacion + ").", ex);
                            conexionServidor.updateImportacion(id_importacion, "fh_fin", DateTime.Now);
                            finalizado = true;
                            return true;
                        }
                    }
                    FaseImportacion(id_importacion, "Completado");
                }
                else
                {
                    // The rollback undoes everything written since startTrans. A cancellation ends
                    // in Cancelado; any other failure ends in Error with the saved message.
                    FaseImportacion(id_importacion, "Haciendo rollback (revierte solo este volcado)");
                    conexionDestino.Conexion.ConexionDB.rollbackTrans();
                    if (cancelado)
                    {
                        conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.Cancelado);
                        FaseImportacion(id_importacion, "Cancelado");
                    }
                    else
                    {
                        conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.Error);
                        if (conexionServidor.TieneColumnasMonitor() && !string.IsNullOrEmpty(_ultimoErrorVolcado))
                        {
                            try { conexionServidor.updateImportacion(id_importacion, "mensaje_error", _ultimoErrorVolcado); } catch { }
                        }
                        FaseImportacion(id_importacion, "Error: " + (string.IsNullOrEmpty(_ultimoErrorVolcado) ? "(ver log)" : _ultimoErrorVolcado), true);
                    }
                    // With ejecutar_proc_siempre set, the procedure also runs after a failed load.
                    // An exception here goes to the outer catch.
                    if (Convert.ToBoolean(dVolcado.Rows[0]["ejecutar_proc_siempre"]) && !dVolcado.Rows[0].IsNull("procedimiento") && !string.IsNullOrEmpty(dVolcado.Rows[0]["procedimiento"].ToString()))
                        conexionDestino.ExecuteScalar(dVolcado.Rows[0]["procedimiento"].ToString());
                }
                // Reached on both success and ordinary failure. Setting finalizado keeps the
                // finally block from overwriting the final state.
                conexionServidor.updateImportacion(id_importacion, "fh_fin", DateTime.Now);
                finalizado = true;
                return result;
            }
            catch (Exception ex)
            {
                // Unexpected errors are reported with the saved write or read message when there
                // is one. The rollback is attempted only when a destination connection exists.
                ImportadorLogger.Error("Error inesperado en Importar (id_importacion=" + id_importacion + ").", ex);
                result = false;
                try
                {
                    string msgError = !string.IsNullOrEmpty(_ultimoErrorVolcado) ? _ultimoErrorVolcado : (ex.InnerException ?? ex).Message;
                    if (conexionServidor.TieneColumnasMonitor())
                        conexionServidor.updateImportacion(id_importacion, "mensaje_error", msgError);
                    FaseImportacion(id_importacion, "Error: " + msgError, true);
                }
                catch { }
                try
                {
                    if (conexionDestino != null && conexionDestino.Conexion != null)
                        conexionDestino.Conexion.ConexionDB.rollbackTrans();
                }
                catch (Exception exRb)
                {
                    ImportadorLogger.Warning("No se pudo hacer rollback: " + exRb.Message);
                }
                return false;
            }
            finally
            {
                try
                {
                    // The finally block always tries to close the reader and restore FK checks,
                    // swallowing errors. A run that never reached the finalizado point is marked
                    // Error with an end time here.
                    if (oReader != null && !oReader.IsClosed) oReader.Close();
                }
                catch { }
                try
                {
                    if (conexionDestino != null && conexionDestino.Conexion != null)
                        conexionDestino.ExecuteNonQuery("SET FOREIGN_KEY_CHECKS=1", true);
                }
                catch { }
                if (!finalizado)
                {
                    try
                    {
                        conexionServidor.updateImportacion(id_importacion, "id_estado", Datos.ConexionServidor.Estados.Error);
                        conexionServidor.updateImportacion(id_importacion, "fh_fin", DateTime.Now);
                    }
                    catch (Exception exFin)
                    {
                        ImportadorLogger.Error("No se pudo finalizar importación huérfana (id_importacion=" + id_importacion + ").", exFin);
                    }
                }
            }
        }

        /// <summary>¿Tiene el origen la tabla histórico "_Bak"? Si no se puede comprobar se asume que sí.</summary>
        private bool ExisteTablaBakOrigen(string esquemaOrigen, string tablaOrigen)
        {
            // When the check cannot be made, the answer is true, so modoSage stays on and the
            // history table is assumed to exist.
            return ExisteTablaBakEnOrigen(esquemaOrigen, tablaOrigen).GetValueOrDefault(true);
        }

        /// <summary>true/false si el origen tiene (o no) la tabla "_Bak"; null si no se puede comprobar.</summary>
        public bool? ExisteTablaBakEnOrigen(string esquemaOrigen, string tablaOrigen)
        {
            // Returns null instead of throwing when there is no source object, no table name or no
            // connection, so callers can tell "unknown" from "absent".
            try
            {
                if (conexionODBC == null) return null;
                if (string.IsNullOrEmpty(tablaOrigen)) return null;
                if (!this._isConnectedODBC && !ConectarODBC()) return null;
                return conexionODBC.existeTablaOrigen(esquemaOrigen, tablaOrigen + "_Bak");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Propaga al destino los borrados registrados en la tabla "<tabla>_DELETED" del origen
        /// (solo SQL Server) desde la última importación, borrando por la PK del volcado en lotes de 500.</summary>
        private void PropagarBorradosDeleted(string esquemaOrigen, string tablaOrigen, string esquemaDestino, string tablaDestino, int idVolcado, ulong idImportacion)
        {
            try
            {
                // Only SQL Server sources with a <table>_DELETED table take part. Every missing
                // requirement returns quietly, and any exception becomes a warning, so this step
                // cannot fail an import.
                if (conexionODBC == null || conexionODBC.Tipo != "SQL Server") return;
                if (string.IsNullOrEmpty(tablaOrigen) || string.IsNullOrEmpty(esquemaDestino) || string.IsNullOrEmpty(tablaDestino)) return;
                if (!this._isConnectedODBC && !ConectarODBC()) return;
                if (!this._isConnectedDestino && !ConectarDestino()) return;

                string tablaDeleted = tablaOrigen + "_DELETED";
                // OBJECT_ID is given the three-part name db.dbo.table, with quotes doubled.
                object existe = conexionODBC.executeScalar("SELECT CASE WHEN OBJECT_ID('" + esquemaOrigen.Replace("'", "''") + ".dbo." + tablaDeleted.Replace("'", "''") + "') IS NULL THEN 0 ELSE 1 END");
                if (existe == null || Convert.ToInt32(existe) == 0) return;

                DataTable pkt = conexionServidor.getPkInfoTablaDeVolcado(idVolcado);
                List<string> pks = new List<string>();
                foreach (DataRow rp in pkt.Rows)
                {
                    string nombre = rp["nombre"].ToString();
                    if (!string.IsNullOrEmpty(nombre)) pks.Add(nombre);
                }
                // Rows are deleted by the dump's primary key columns. A dump without a mapped key
                // has nothing to match on.
                if (pks.Count == 0) return;

                DateTime ultima = conexionServidor.getUltimaFechaHoraImportacion(idVolcado, idImportacion, false, 0);
                // When there is no previous import, the lower bound is the earliest date in the
                // format, so every recorded deletion is read.
                string desde = ultima == DateTime.MinValue ? "19000101 00:00:00.000" : ultima.ToString("yyyyMMdd HH:mm:ss.fff");
                string columnas = string.Join(", ", pks.ConvertAll(c => conexionODBC.quote(c)).ToArray());
                string sql = "SELECT " + columnas + " FROM " + conexionODBC.quoteSchema(esquemaOrigen, tablaDeleted) + " WHERE fh_delete > '" + desde + "'";
                DataTable borrados = conexionODBC.DataTableQuery(sql);
                if (borrados.Rows.Count == 0)
                {
                    FaseImportacion(idImportacion, "Borrados " + tablaDeleted + ": 0 nuevos");
                    return;
                }
                FaseImportacion(idImportacion, "Propagando " + borrados.Rows.Count + " borrado(s) a " + tablaDestino);

                int tamLote = 500;
                int filasBorradas = 0;
                // Example: key (A, B) and two deleted rows give "DELETE FROM `db`.`t` WHERE
                // (`A`,`B`) IN (('1','x'),('2','y'))". Batches hold 500 rows, and a failing batch
                // is logged while the rest still run.
                for (int inicio = 0; inicio < borrados.Rows.Count; inicio += tamLote)
                {
                    int fin = Math.Min(inicio + tamLote, borrados.Rows.Count);
                    StringBuilder sb = new StringBuilder("DELETE FROM `" + esquemaDestino + "`.`" + tablaDestino + "` WHERE (");
                    for (int k = 0; k < pks.Count; k++)
                    {
                        if (k > 0) sb.Append(",");
                        sb.Append("`" + pks[k].Replace("`", "") + "`");
                    }
                    sb.Append(") IN (");
                    for (int f = inicio; f < fin; f++)
                    {
                        if (f > inicio) sb.Append(",");
                        sb.Append("(");
                        for (int k = 0; k < pks.Count; k++)
                        {
                            if (k > 0) sb.Append(",");
                            // A NULL key value is compared as an empty string.
                            string v = borrados.Rows[f][k] == System.DBNull.Value ? "" : borrados.Rows[f][k].ToString();
                            sb.Append("'" + v.Replace("\\", "\\\\").Replace("'", "''") + "'");
                        }
                        sb.Append(")");
                    }
                    sb.Append(")");
                    try
                    {
                        // These deletes run before Importar opens its destination transaction, so
                        // they are not undone if the load later rolls back.
                        filasBorradas += conexionDestino.ExecuteNonQuery(sb.ToString(), true);
                    }
                    catch (Exception ex)
                    {
                        ImportadorLogger.Warning("PropagarBorradosDeleted DELETE: " + ex.Message);
                    }
                }
                FaseImportacion(idImportacion, "Borrados propagados a " + tablaDestino + ": " + filasBorradas);
                ImportadorLogger.Info("PropagarBorradosDeleted " + tablaDestino + ": " + borrados.Rows.Count + " claves desde " + desde + ", filas borradas=" + filasBorradas);
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("PropagarBorradosDeleted: " + (ex.InnerException ?? ex).Message);
            }
        }

        /// <summary>Modelo incremental Sage: borra en destino los registros marcados como borrados
        /// (lsysDateDelete) en la tabla incremental del origen y los registra en "deleted_<tabla>".</summary>
        private void QuitarDeletesTablasSage(string delete_esquema_destino, string delete_tabla_destino, string delete_autoincremental_campo, string delete_autoincremental_tabla, string delete_campo_fechadelete_en_origen, ulong delete_id_importacion, string delete_esquema_origen, string delete_tabla_origen, int delete_id_volcado)
        {
            // Deletions already recorded are skipped. If deleted_<table> exists, only rows deleted
            // at least one second after its latest lsysDateDelete are read; otherwise every row
            // with lsysDateDelete set is read.
            string tabla_deleted = "deleted_" + delete_autoincremental_tabla;
            object existe = null;
            DbCommand cmdExiste = conexionDestino.Conexion.ConexionDB.CreateCommand();
            // The table is looked up by name in information_schema without a schema filter.
            cmdExiste.CommandText = "SELECT t.table_name FROM information_schema.tables t WHERE t.table_name = '" + tabla_deleted + "'";
            existe = conexionDestino.Conexion.ConexionDB.ExecuteScalar(cmdExiste);
            bool existeTablaDeleted = false;
            if (Convert.ToString(existe).Length != 0)
                existeTablaDeleted = true;

            object ultimoDelete = null;
            string fechaDelete = "";
            string condicionDelete = " IS NOT NULL";
            if (existeTablaDeleted)
            {
                DbCommand cmdMax = conexionDestino.Conexion.ConexionDB.CreateCommand();
                cmdMax.CommandText = "SELECT Max(lsysDateDelete) FROM `" + delete_esquema_destino + "`.`" + tabla_deleted + "`";
                ultimoDelete = conexionDestino.Conexion.ConexionDB.ExecuteScalar(cmdMax);
                if (ultimoDelete is DateTime)
                {
                    string formato;
                    switch (conexionODBC.Tipo)
                    {
                        case "Mysql":
                            formato = "yyyy-MM-dd HH:mm:ss.fff";
                            break;
                        case "SQL Server":
                            formato = "yyyyMMdd HH:mm:ss.fff";
                            break;
                        default:
                            formato = "yyyy-MM-dd HH:mm:ss.fff";
                            break;
                    }
                    fechaDelete = ((DateTime)ultimoDelete).AddSeconds(1).ToString(formato);
                }
                condicionDelete = ">= '" + fechaDelete + "'";
            }

            string sql_delete = "";
            string sql_insert = "";
            string campos_delete = "";
            string campos_insert = "";
            string definicion_campos = "";
            string campos_pk = "";
            string[] campos = new string[0];
            if (delete_autoincremental_campo != null)
                campos = delete_autoincremental_campo.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string campo in campos)
            {
                string campoLimpio = campo.Trim();
                if (campoLimpio.Length == 0) continue;
                // Each field adds "table.field,''', ''', " to the CONCAT list. After the Replace
                // below, fields A and B make CONCAT build "('1', 'x')", one tuple per deleted row.
                campos_delete += conexionODBC.quoteSchema(delete_esquema_origen, delete_autoincremental_tabla) + "." + conexionODBC.quote(campoLimpio) + ",''', ''', ";
                campos_insert += conexionODBC.quoteSchema(delete_esquema_origen, delete_autoincremental_tabla) + "." + conexionODBC.quote(campoLimpio) + ",''', ''', ";
                definicion_campos += "`" + campoLimpio + "` varchar(255) NOT NULL,";
                campos_pk += "`" + campoLimpio + "`,";
            }

            // Versión de SQL Server: STRING_AGG solo existe a partir de 2017.
            int version = 2017;
            string sqlVersion = " SELECT CASE  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '8.%' THEN 2000  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '9.%' THEN 2005  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '10.%' THEN 2008  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '11.%' THEN 2012  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '12.%' THEN 2014  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '13.%' THEN 2016  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '14.%' THEN 2017  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '15.%' THEN 2019  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '16.%' THEN 2022  WHEN CONVERT(VARCHAR(128), SERVERPROPERTY('productversion')) like '17.%' THEN 2025  ELSE '3000'  END AS MajorVersion,  SERVERPROPERTY('ProductLevel') AS ProductLevel,  SERVERPROPERTY('Edition') AS Edition,  SERVERPROPERTY('ProductVersion') AS ProductVersion;";
            DataTable dVersion = conexionODBC.DataTableQuery(sqlVersion);
            foreach (DataRow rv in dVersion.Rows)
                version = Convert.ToInt32(rv["MajorVersion"].ToString());

            string tablaInc = conexionODBC.quoteSchema(delete_esquema_origen, delete_autoincremental_tabla);
            string select_delete = "";
            string select_insert = "";
            // Older servers join the tuples with FOR XML PATH and STUFF, which removes the leading
            // comma. Newer ones use STRING_AGG. Both produce one comma-separated tuple list for
            // the DELETE and one for the INSERT.
            if (version < 2017)
            {
                select_delete = "SELECT stuff( (select ',' + CAST(CONCAT('(''', " + campos_delete + "')') AS NVARCHAR(MAX)) FROM " + tablaInc + " WHERE " + tablaInc + ".[lsysDateDelete] " + condicionDelete + " for xml path ('')), 1, 1, '') AS sql_DELETE, ";
                select_delete = select_delete.Replace(",''', ''', ')'", ",''')'");
                // Each INSERT tuple adds the deletion time as yyyyMMddHHmmss, the import id and
                // sysGUID after the key fields.
                select_insert = " stuff( (select ',' + CAST(CONCAT('(''', " + campos_insert + " FORMAT(" + tablaInc + ".[lsysDateDelete], 'yyyyMMddHHmmss'),''',''', " + delete_id_importacion + ",''','''," + tablaInc + ".[sysGUID],''')') AS NVARCHAR(MAX)) FROM " + tablaInc + " WHERE " + tablaInc + ".[lsysDateDelete] " + condicionDelete + " for xml path ('')), 1, 1, '') AS sql_INSERT;";
            }
            else
            {
                select_delete = "SELECT STRING_AGG( CAST(CONCAT('(''', " + campos_delete + "')') AS NVARCHAR(MAX)),',') AS sql_DELETE, ";
                select_delete = select_delete.Replace(",''', ''', ')'", ",''')'");
                select_insert = " STRING_AGG( CAST(CONCAT('(''', " + campos_insert + " FORMAT(" + tablaInc + ".[lsysDateDelete], 'yyyyMMddHHmmss'),''',''', " + delete_id_importacion + ",''','''," + tablaInc + ".[sysGUID],''')') AS NVARCHAR(MAX)),',') AS sql_INSERT FROM " + tablaInc + " WHERE " + tablaInc + ".[lsysDateDelete] " + condicionDelete + ";";
            }
            string sql = select_delete + select_insert;
            DataTable dDeletes;
            try
            {
                dDeletes = conexionODBC.DataTableQuery(sql);
            }
            catch (Exception ex)
            {
                ImportadorLogger.Error("QuitarDeletesTablasSage: falló la consulta de deletes/inserts a origen.\r\nSQL: " + sql, ex);
                // A failed source query is logged with its SQL and rethrown, so Importar ends in
                // its outer catch as an error.
                throw;
            }
            foreach (DataRow rd in dDeletes.Rows)
            {
                sql_delete = rd["sql_DELETE"].ToString();
                sql_insert = rd["sql_INSERT"].ToString();
            }
            // Both lists must be non-empty. The destination rows are deleted first, then
            // deleted_<table> is created if missing and the deleted keys are recorded there with
            // this import's id.
            if (sql_delete != "" && sql_insert != "")
            {
                string cmdDelete = "DELETE FROM `" + delete_esquema_destino + "`.`" + delete_tabla_destino + "` WHERE (" + delete_autoincremental_campo.ToString() + ") IN ( " + sql_delete + ")";
                string cmdInsert = "INSERT INTO `" + delete_esquema_destino + "`.`deleted_" + delete_autoincremental_tabla + "` (" + delete_autoincremental_campo.ToString() + ", lsysDateDelete, id_importacion, sysGUID) VALUES " + sql_insert;
                string cmdCrear = "CREATE TABLE IF NOT EXISTS `" + delete_esquema_destino + "`.`deleted_" + delete_autoincremental_tabla + "` (" + definicion_campos + "`lsysDateDelete` datetime NOT NULL,`id_importacion` int(11) NOT NULL,`sysGUID` varchar(36) NOT NULL,PRIMARY KEY(" + campos_pk + "sysGUID),UNIQUE KEY `sysGUID` (`sysGUID`),KEY `id_importacion` (`id_importacion`),CONSTRAINT `deleted_" + delete_autoincremental_tabla + "_ibfk_1` FOREIGN KEY(`id_importacion`) REFERENCES `importador`.`importaciones` (`id_importacion`) ON UPDATE CASCADE) DEFAULT CHARACTER SET latin1 COLLATE latin1_spanish_ci; ";
                conexionDestino.ExecuteNonQuery(cmdDelete, true);
                conexionDestino.ExecuteNonQuery(cmdCrear, true);
                conexionDestino.ExecuteNonQuery(cmdInsert, true);
            }
        }

        public bool ImportacionManual(int id_volcado, string incrementalCampo, string incrementalTabla)
        {
            // A zero id from the catalogue means no import row exists, so nothing is run.
            ulong id_importacion = CrearImportacion(id_volcado, null);
            if (id_importacion != 0)
                return Importar(id_importacion, incrementalCampo, incrementalTabla);
            else
                return false;
        }

        public void ImportacionManual_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Expects {id_volcado, incremental field, incremental table}, with empty strings
            // standing for "none". ReportProgress needs a worker that reports progress.
            List<object> argumentos = e.Argument as List<object>;
            this.Worker = (System.ComponentModel.BackgroundWorker)sender;
            this.Arguments = e;
            this.Worker.ReportProgress(1);
            try
            {
                ImportacionManual((int)argumentos[0], (string)argumentos[1] == "" ? null : (string)argumentos[1], (string)argumentos[2] == "" ? null : (string)argumentos[2]);
            }
            finally
            {
                // The forced reload applies to this run only, even when Importar throws.
                this.ForzarBorradoPrevio = false;
            }
            this.Arguments = null;
            this.Worker = null;
        }

        /// <summary>Ejecuta desde la aplicación los programas indicados ({id_programa, id_conexion}) y deja en
        /// e.Result un resumen de importaciones lanzadas y programas sin conexión o con error.</summary>
        public void EjecutarProgramasManual_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Expects a list of {id_programa, id_conexion} pairs and a forced-reload flag. Each
            // program gets its own Importaciones with its own connections, sharing this Worker so
            // cancellation reaches it.
            List<object> argumentos = e.Argument as List<object>;
            List<int[]> programas = (List<int[]>)argumentos[0];
            bool forzarBorrado = (bool)argumentos[1];
            this.Worker = (System.ComponentModel.BackgroundWorker)sender;
            this.Arguments = e;
            this.Worker.ReportProgress(1);
            StringBuilder detalle = new StringBuilder();
            int conectados = 0;
            int sinConexion = 0;
            int conError = 0;
            // Imports launched are counted as the growth of the highest import id over the run.
            // Example: 100 before and 104 after gives 4.
            long maxAntes = conexionServidor.getMaxIdImportacion();
            try
            {
                foreach (int[] programa in programas)
                {
                    int id_programa = programa[0];
                    int id_conexion = programa[1];
                    Importaciones importaciones = new Importaciones(conexionServidor, id_conexion);
                    try
                    {
                        try
                        {
                            // A failed connection counts the program as without connection and
                            // goes on to the next. The finally block still clears the forced flag
                            // and closes both connections.
                            if (!importaciones.ConectarDestino())
                            {
                                sinConexion++;
                                string msg = "Programa " + id_programa + ": SIN conexión a destino — " + importaciones.UltimoErrorDestino;
                                detalle.AppendLine(msg);
                                ImportadorLogger.Error("[APP] " + msg, null);
                                continue;
                            }
                            if (!importaciones.ConectarODBC())
                            {
                                sinConexion++;
                                string msg = "Programa " + id_programa + ": SIN conexión ODBC al origen" + (string.IsNullOrEmpty(importaciones.UltimoErrorODBC) ? "." : " — " + importaciones.UltimoErrorODBC);
                                detalle.AppendLine(msg);
                                ImportadorLogger.Error("[APP] " + msg, null);
                                continue;
                            }
                            conectados++;
                            importaciones.ForzarBorradoPrevio = forzarBorrado;
                            importaciones.EjecucionManual = true;
                            importaciones.Worker = this.Worker;
                            importaciones.Arguments = this.Arguments;
                            importaciones.ImportacionProgramada(id_programa);
                        }
                        catch (Exception ex)
                        {
                            conError++;
                            detalle.AppendLine("Programa " + id_programa + ": ERROR — " + (ex.InnerException ?? ex).Message);
                            ImportadorLogger.Error("[APP] Error ejecutando el programa " + id_programa, ex);
                        }
                    }
                    finally
                    {
                        importaciones.ForzarBorradoPrevio = false;
                        try { importaciones.DesconectarTodo(); } catch { }
                    }
                }
                long maxDespues = conexionServidor.getMaxIdImportacion();
                int lanzadas = (int)(maxDespues - maxAntes);
                string resumen = lanzadas == 0 ? "No se ejecutó NINGUNA importación (0 creadas).\r\n" : lanzadas + " importación(es) lanzada(s). ";
                resumen += "Programas conectados: " + conectados + ", sin conexión: " + sinConexion + ", con error: " + conError + ".";
                if (detalle.Length > 0)
                    resumen += "\r\n\r\n" + detalle.ToString();
                e.Result = resumen;
            }
            finally
            {
                this.Arguments = null;
                this.Worker = null;
            }
        }

        /// <summary>Ejecuta los volcados de un programa (no de verificación), registra la ejecución del programa
        /// y lanza su procedimiento final si procede.</summary>
        public bool ImportacionProgramada(int id_programa)
        {
            // Programs flagged as verification are handled by VerificacionProgramada. For them
            // this returns true and does nothing.
            DataTable programa = this.conexionServidor.getTableBy("programas", "id_programa", id_programa.ToString());
            bool result = true;
            if (programa.Rows[0]["is_verificacion"].ToString() == "0")
            {
                bool continuarSiError = true;
                // continuar_si_error defaults to continuing. forzar_borrado_previo can only add
                // the forced reload, never remove one set by the caller.
                if (programa.Columns.Contains("continuar_si_error") && !programa.Rows[0].IsNull("continuar_si_error"))
                    continuarSiError = EsVerdadero(programa.Rows[0]["continuar_si_error"]);
                bool forzadoOriginal = this.ForzarBorradoPrevio;
                bool forzar = forzadoOriginal;
                if (programa.Columns.Contains("forzar_borrado_previo") && !programa.Rows[0].IsNull("forzar_borrado_previo"))
                    forzar = forzar || EsVerdadero(programa.Rows[0]["forzar_borrado_previo"]);
                if (forzar)
                    ImportadorLogger.Info("Programa " + id_programa + ": borrado previo FORZADO -> recarga COMPLETA en todos sus volcados.");

                DataTable volcados = this.conexionServidor.getProgramasVolcadosByPrograma(id_programa);
                // An execution record is opened before the dumps run, and each import is linked to
                // it. Link failures are ignored.
                this._idProgramaEjecucion = this.conexionServidor.crearProgramaEjecucion(id_programa, Environment.MachineName, this.EjecucionManual);
                int lanzados = 0;
                int correctos = 0;
                int fallidos = 0;
                int? procEjecutado = null;
                try
                {
                    try
                    {
                        try
                        {
                            foreach (DataRow row in volcados.Rows)
                            {
                                // Set again for every dump so each Importar sees the program's
                                // forced flag. The finally below restores the caller's value.
                                this.ForzarBorradoPrevio = forzar;
                                ulong id_importacion = CrearImportacion(int.Parse(row["id_volcado"].ToString()), id_programa);
                                if (id_importacion != 0)
                                {
                                    try { this.conexionServidor.setImportacionEjecucion((long)id_importacion, this._idProgramaEjecucion); } catch { }
                                    lanzados++;
                                    // Each dump gets up to three attempts. result becomes false as
                                    // soon as any dump fails, and the loop stops there unless
                                    // continuar_si_error allows going on.
                                    bool ok = ImportarConReintentos(id_importacion, row["autoincremental_campo"].ToString(), row["autoincremental_tabla"].ToString(), 3);
                                    if (ok) correctos++;
                                    else fallidos++;
                                    result &= ok;
                                    if (!ok && !continuarSiError)
                                    {
                                        ImportadorLogger.Warning("Programa " + id_programa + ": volcado " + row["id_volcado"] + " falló y 'continuar_si_error'=0 -> se detiene el resto del programa.");
                                        break;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            this.ForzarBorradoPrevio = forzadoOriginal;
                        }
                        string procedimiento = programa.Rows[0]["procedimiento"] == System.DBNull.Value ? "" : programa.Rows[0]["procedimiento"].ToString();
                        bool ejecutarSiempre = !programa.Rows[0].IsNull("ejecutar_proc_siempre") && Convert.ToBoolean(programa.Rows[0]["ejecutar_proc_siempre"]);
                        if (!string.IsNullOrEmpty(procedimiento) && (result || ejecutarSiempre))
                        {
                            // The procedure runs after the dumps when all succeeded or
                            // ejecutar_proc_siempre is set. @id_programa_ejecucion and
                            // @id_programa are set in the same batch so the procedure can read
                            // them.
                            this.conexionDestino.ExecuteNonQuery("SET @id_programa_ejecucion=" + this._idProgramaEjecucion + "; SET @id_programa=" + id_programa + "; " + procedimiento, false);
                            procEjecutado = 1;
                        }
                        // The status is OK only when no dump failed. An exception closes the
                        // record as CON_ERRORES and is rethrown.
                        this.conexionServidor.cerrarProgramaEjecucion(this._idProgramaEjecucion, fallidos == 0 ? "OK" : "CON_ERRORES", lanzados, correctos, fallidos, procEjecutado);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            this.conexionServidor.cerrarProgramaEjecucion(this._idProgramaEjecucion, "CON_ERRORES", lanzados, correctos, fallidos, procEjecutado.GetValueOrDefault() == 1 ? 1 : 0);
                        }
                        catch { }
                        throw;
                    }
                }
                finally
                {
                    this._idProgramaEjecucion = 0;
                }
            }
            return result;
        }

        /// <summary>Importa y, si falla por un error transitorio (timeouts, bloqueos, conexión…), reintenta
        /// con espera creciente reconectando origen y destino.</summary>
        private bool ImportarConReintentos(ulong id_importacion, string incCampo, string incTabla, int maxIntentos = 3)
        {
            int intentos = 0;
            while (true)
            {
                // Every attempt reuses the same import row, so its state and counts show the last
                // attempt. Example with 3 attempts: wait 10 s, then 20 s, then return false after
                // the third failure.
                bool ok = Importar(id_importacion, incCampo, incTabla);
                if (ok) return true;
                intentos++;
                bool detener = ServiceStopRequested || (Worker != null && Worker.CancellationPending);
                // Only failures whose saved message looks transient are retried. A stop or
                // cancellation ends retries at once, and failures that left no saved message are
                // never retried.
                if (intentos >= maxIntentos || detener || !EsErrorTransitorio(_ultimoErrorVolcado))
                    return false;
                int espera = 10 * intentos;
                ImportadorLogger.Warning("Volcado (importación " + id_importacion + ") falló por error TRANSITORIO [" + _ultimoErrorVolcado + "]. Reintento " + intentos + "/" + (maxIntentos - 1) + " tras " + espera + "s.");
                try { FaseImportacion(id_importacion, "Fallo transitorio; reintentando en " + espera + "s (intento " + intentos + "/" + (maxIntentos - 1) + ")"); } catch { }
                try { System.Threading.Thread.Sleep(espera * 1000); } catch { }
                // Both connections are rebuilt before the next attempt, because a transient error
                // may have left them unusable.
                try { ConectarODBC(); } catch { }
                try { ConectarDestino(); } catch { }
            }
        }

        private static bool EsErrorTransitorio(string msg)
        {
            // Matching is case-insensitive on Spanish and English fragments. Example: "Lock wait
            // timeout exceeded" is transient, while "Duplicate entry" is not.
            if (string.IsNullOrEmpty(msg)) return false;
            string m = msg.ToLowerInvariant();
            return m.Contains("ocupada") || m.Contains("hstmt") || m.Contains("timeout") || m.Contains("tiempo de espera")
                || m.Contains("lock wait") || m.Contains("bloqueo") || m.Contains("deadlock") || m.Contains("broken")
                || m.Contains("current state is") || m.Contains("interrump") || m.Contains("conexión") || m.Contains("connection")
                || m.Contains("transport") || m.Contains("forzado");
        }

        public bool VerificacionProgramada(int id_programa)
        {
            // For verification programs, each dump is imported and then its tabla_verificar is
            // compared with the loaded destination table. A dump whose import row could not be
            // created is still compared.
            bool result = true;
            ArrayList tablasVerificar = new ArrayList();
            DataTable volcados;
            DataTable programa = this.conexionServidor.getTableBy("programas", "id_programa", id_programa.ToString());
            if (programa.Rows[0]["is_verificacion"].ToString() == "1")
            {
                volcados = this.conexionServidor.getProgramasVolcadosByPrograma(id_programa);
                foreach (DataRow row in volcados.Rows)
                {
                    ulong id_importacion = CrearImportacion(int.Parse(row["id_volcado"].ToString()), id_programa);
                    // Each dump is judged on its own; a failure of any of them stays in result.
                    bool ok = true;
                    if (id_importacion != 0)
                        ok = Importar(id_importacion, row["autoincremental_campo"].ToString(), row["autoincremental_tabla"].ToString());
                    if (ok)
                    {
                        ok = VerificarImportacion(row["esquema_destino"].ToString(), row["tabla_verificar"].ToString(), row["esquema_destino"].ToString(), row["tabla_destino"].ToString(), row["campo_union"].ToString(), row["id_volcado"].ToString(), id_programa);
                        tablasVerificar.Add(row["esquema_destino"].ToString() + "." + row["tabla_destino"].ToString());
                    }
                    result &= ok;
                }
                // Every destination table that was compared is deleted afterwards, whatever the
                // comparison result.
                foreach (string tabla in tablasVerificar)
                    EliminarTabla(tabla);
                // The program procedure runs only when all dumps imported and verified. Otherwise
                // the failure is written to the programa log.
                if (result)
                {
                    if (!string.IsNullOrEmpty(programa.Rows[0]["procedimiento"].ToString()))
                        this.conexionDestino.ExecuteNonQuery(programa.Rows[0]["procedimiento"].ToString(), false);
                }
                else
                {
                    this.conexionServidor.log(id_programa, "[Error] ejecutando programa " + id_programa);
                }
            }
            return result;
        }

        /// <summary>Devuelve la columna destino de la PK si es de una sola columna; null si es compuesta o no hay.</summary>
        public string SugerirCampoUnion(int id_volcado)
        {
            // Example: key fields id and linea give null; id alone gives id. Repeated names count
            // once.
            DataTable campos = conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
            List<string> claves = new List<string>();
            foreach (DataRow r in campos.Rows)
            {
                string pk = r["IsKey"].ToString().Trim().ToLower();
                bool esClave = pk == "1" || pk == "true";
                if (esClave)
                {
                    string nombre = r["nombre_campo_bd"].ToString();
                    if (!string.IsNullOrEmpty(nombre) && !claves.Contains(nombre))
                        claves.Add(nombre);
                }
            }
            return claves.Count == 1 ? claves[0] : null;
        }

        /// <summary>Claves presentes en el destino que ya no existen en el origen (comparando por el campo de unión).</summary>
        public DataTable AuditarEliminadas(int id_volcado, out int totalDestino, out int totalOrigen, out string error)
        {
            // Loads every key of both tables into memory and lists destination keys absent from
            // the source, compared as case-insensitive text. The totals count all rows, including
            // NULL keys.
            totalDestino = 0;
            totalOrigen = 0;
            error = null;
            DataTable resultado = new DataTable();
            resultado.Columns.Add("clave", typeof(string));
            DataTable campos = conexionServidor.getCamposDestinoByIdVolcado(id_volcado);
            if (campos.Rows.Count == 0)
            {
                error = "El volcado no tiene campos mapeados.";
                return resultado;
            }
            DataTable vol = conexionServidor.getTableBy("volcados", "id_volcado", id_volcado);
            if (vol.Rows.Count != 1)
            {
                error = "Volcado no encontrado.";
                return resultado;
            }
            string esquemaOrigen = campos.Rows[0]["esquema"].ToString();
            string tablaOrigen = campos.Rows[0]["tabla"].ToString();
            string esquemaDestino = vol.Rows[0]["esquema_destino"].ToString();
            string tablaDestino = vol.Rows[0]["tabla_destino"].ToString();
            string campoUnion = vol.Rows[0]["campo_union"] == System.DBNull.Value ? "" : vol.Rows[0]["campo_union"].ToString().Trim();
            // Without a configured union field, the single-column key of the model is used. The
            // destination name is then traced back to its source column through the mapping.
            if (string.IsNullOrWhiteSpace(campoUnion))
            {
                campoUnion = SugerirCampoUnion(id_volcado);
                if (string.IsNullOrWhiteSpace(campoUnion))
                {
                    error = "No hay clave de una sola columna que auto-resolver (¿PK compuesta o sin PK mapeada?). Define 'Campo Union Verif' manualmente con una columna única presente en origen y destino.";
                    return resultado;
                }
            }
            string campoOrigen = null;
            foreach (DataRow r in campos.Rows)
            {
                if (string.Equals(r["nombre_campo_bd"].ToString(), campoUnion, StringComparison.OrdinalIgnoreCase))
                {
                    campoOrigen = r["campo"].ToString();
                    break;
                }
            }
            if (string.IsNullOrEmpty(campoOrigen))
            {
                error = "No se pudo resolver la columna de origen para la clave '" + campoUnion + "'.";
                return resultado;
            }
            try
            {
                HashSet<string> clavesOrigen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DataTable dOrigen = conexionODBC.DataTableQuery("SELECT " + conexionODBC.quote(campoOrigen) + " AS k FROM " + conexionODBC.quoteSchema(esquemaOrigen, tablaOrigen));
                foreach (DataRow r in dOrigen.Rows)
                {
                    totalOrigen++;
                    if (r["k"] != System.DBNull.Value)
                        clavesOrigen.Add(r["k"].ToString());
                }
                DbCommand cmd = conexionDestino.Conexion.ConexionDB.CreateCommand();
                cmd.CommandText = "SELECT `" + campoUnion + "` AS k FROM `" + esquemaDestino + "`.`" + tablaDestino + "`";
                DataTable dDestino = conexionDestino.Conexion.ConexionDB.ExecuteDataTable(cmd);
                foreach (DataRow r in dDestino.Rows)
                {
                    totalDestino++;
                    if (r["k"] == System.DBNull.Value) continue;
                    string clave = r["k"].ToString();
                    if (!clavesOrigen.Contains(clave))
                    {
                        DataRow nueva = resultado.NewRow();
                        nueva["clave"] = clave;
                        resultado.Rows.Add(nueva);
                    }
                }
            }
            catch (Exception ex)
            {
                // Query failures go to error instead of throwing. The rows found before the
                // failure stay in the result.
                error = ex.Message;
            }
            return resultado;
        }

        public DataTable selectSageAsientosSeleccionados(int primer_asiento, int ultimo_asiento)
        {
            // The range is inclusive at both ends. A load error is logged and the partly filled
            // table is returned, and the reader is always closed.
            DataTable asientos = new DataTable();
            string sql = "SELECT CodigoEmpresa, Ejercicio, Asiento, AnaCodigoCuenta, CodigoProyecto, ImporteAsiento, Comentario, FechaAsiento, IdDelegacion, NumeroPeriodo, FechaGrabacion, TipoEntrada, StatusAcumulado, StatusGenerado, FactorCambio FROM Logic.dbo.AnaMovimientos WHERE Asiento >= " + primer_asiento + " AND Asiento <= " + ultimo_asiento;
            DbDataReader reader = this.conexionODBC.DataReaderQuery(sql);
            if (reader.HasRows)
            {
                try
                {
                    asientos.Load(reader);
                }
                catch (Exception ex)
                {
                    ImportadorLogger.Error("Error cargando DataTable desde ODBC.", ex);
                }
            }
            reader.Close();
            return asientos;
        }

        /// <summary>
        /// Thin wrapper. The catalogue connection deletes the table named "schema.table".
        /// </summary>
        public bool EliminarTabla(string tabla)
        {
            return this.conexionServidor.deleteTable(tabla);
        }

        /// <summary>
        /// The comparison itself is done by the catalogue connection. Here only the arguments are
        /// forwarded.
        /// </summary>
        public bool VerificarImportacion(string esquema_origen, string tabla_origen, string esquema_dest, string tabla_dest, string campo_union, string id_volcado, int id_programa)
        {
            return this.conexionServidor.comparar(esquema_origen, tabla_origen, esquema_dest, tabla_dest, campo_union, id_volcado, id_programa);
        }

        /// <summary>
        /// This and the members down to verificarPeriodoAnaliticaSage pass straight through to
        /// conexionODBC, so they need a connected source.
        /// </summary>
        public int getIncrementalDestino(string grupo, string contador, string tablaContadores)
        {
            return this.conexionODBC.getIncremental(grupo, contador, tablaContadores);
        }

        public void setIncrementalDestino(string grupo, string contador, string tablaContadores, int nuevoValor)
        {
            this.conexionODBC.setIncremental(grupo, contador, tablaContadores, nuevoValor);
        }

        public ArrayList cargarConsultaSage(string sql, string CodigoEmpresa, string Ejercicio, string Asiento, string CodigoProyecto)
        {
            return this.conexionODBC.cargarConsultaSage(sql, CodigoEmpresa, Ejercicio, Asiento, CodigoProyecto);
        }

        public string reimputarApunteSage(string sq, bool commit)
        {
            return this.conexionODBC.reimputarApunteSage(sq, commit);
        }

        public int contarApunteSage(int empresa, int ejercicio, int periodo, string proyecto, string comentario, long asiento, bool usaAsiento, bool usaProyecto)
        {
            return this.conexionODBC.contarApunteSage(empresa, ejercicio, periodo, proyecto, comentario, asiento, usaAsiento, usaProyecto);
        }

        public DataTable getProyectosSage(int empresa)
        {
            return this.conexionODBC.getProyectosSage(empresa);
        }

        public int crearProyectoSage(int empresa, string codigo, string nombre, bool commit)
        {
            return this.conexionODBC.crearProyectoSage(empresa, codigo, nombre, commit);
        }

        public long cargarPeriodoAnaliticaSage(List<AsientoAnaliticaPlan> asientos, int ejercicioContador, bool commit, Action<int, int> progreso)
        {
            return this.conexionODBC.cargarPeriodoAnaliticaSage(asientos, ejercicioContador, commit, progreso);
        }

        public DataTable verificarPeriodoAnaliticaSage(int ejercicio, int periodo, string[] comentarioLike)
        {
            return this.conexionODBC.verificarPeriodoAnaliticaSage(ejercicio, periodo, comentarioLike);
        }

        public Tabla getNewTabla()
        {
            return new Tabla();
        }

        /// <summary>
        /// Plain carrier for DescubrirCampos. esquema_sql defaults to empty and es_vista to false.
        /// </summary>
        public class Tabla
        {
            public ulong id_esquema;
            public string nombre_esquema;
            public ulong id_tabla;
            public string nombre_tabla;
            public string esquema_sql = "";
            public bool es_vista = false;
        }

        /// <summary>Normalización de un campo: asigna un entero a cada valor distinto.</summary>
        public class Normalizacion
        {
            public string nombre_table;
            public string campo_pk;
            public string campo_valor;
            /// <summary>
            /// Maps id to value. Ids are the sequence of first appearance and become the rows of
            /// the lookup table that Importar writes at the end.
            /// </summary>
            public Hashtable resultados = new Hashtable();

            public Normalizacion(string nombre_table, string campo_pk, string campo_valor)
            {
                this.nombre_table = nombre_table;
                this.campo_pk = campo_pk;
                this.campo_valor = campo_valor;
                this.resultados = new Hashtable();
            }

            /// <summary>
            /// Example: "A", "B", "A" return 1, 2, 1. A known value is found by a linear scan over
            /// the entries, and a new value gets count + 1.
            /// </summary>
            public int getValuePK(string value)
            {
                if (resultados.ContainsValue(value))
                {
                    foreach (DictionaryEntry entrada in resultados)
                    {
                        if (entrada.Value.ToString() == value)
                            return (int)entrada.Key;
                    }
                }
                else
                {
                    int nuevo = resultados.Keys.Count + 1;
                    resultados.Add(nuevo, value);
                    return nuevo;
                }
                return 0;
            }
        }
    }
}
