/*
 * Wraps a data-layer Datos.ConexionServidor and defines two plain holders for planned analytic
 * entries and their lines. Conectar must run first: it stores the connection string and creates
 * the data-layer object, and every other instance method except getCadenaConexion and the two
 * property getters reads that object. Most methods pass their arguments through unchanged. The
 * parameter, server, driver and connection members instead build Datos entity objects over
 * conexion.ConexionDB, load the referenced rows, and only then add, update or delete. The analytic
 * query builders also pass on the stored connection string, and upsertMetadatosCache turns a
 * MetadatosTabla into text before handing it down.
 */
using System;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// One analytic accounting entry planned for a given exercise and period. Fecha, Ejercicio and
    /// Periodo are kept as strings.
    /// </summary>
    public class AsientoAnaliticaPlan
    {
        /// <summary>
        /// Being long, it has the same type as the id that actualizarPlanCargado takes for a plan
        /// row.
        /// </summary>
        public long IdPlan;
        /// <summary>
        /// These are strings, while the plan methods of the facade take ejercicio and periodo as
        /// int, so a caller moving values between the two has to convert them.
        /// </summary>
        public string Ejercicio;
        public string Periodo;
        /// <summary>
        /// No date format is enforced for Fecha; whatever text is assigned is kept exactly as
        /// given.
        /// </summary>
        public string Fecha;
        /// <summary>
        /// The list is created with the object, so Apuntes is never null on a new entry and can be
        /// iterated or added to at once, unless a caller assigns null.
        /// </summary>
        public System.Collections.Generic.List<ApunteAnaliticaPlan> Apuntes = new System.Collections.Generic.List<ApunteAnaliticaPlan>();
        /// <summary>
        /// AsientoAsignado holds the entry number once an entry is assigned; until then it keeps
        /// the long default of 0.
        /// </summary>
        public long AsientoAsignado;
    }

    /// <summary>
    /// One line inside an AsientoAnaliticaPlan's Apuntes list. There is no constructor, so every
    /// field starts as null until it is assigned.
    /// </summary>
    public class ApunteAnaliticaPlan
    {
        /// <summary>
        /// All fields are strings, including Importe, so this type does no number parsing.
        /// </summary>
        public string Slot, Proyecto, Importe, Comentario, IdDelegacion, Uid;
    }

    /// <summary>
    /// Business-layer facade over Datos.ConexionServidor. Most members forward one to one; the rest
    /// look up related rows first and return false, or an empty table, when a lookup fails.
    /// </summary>
    public class ConexionServidor
    {
        /// <summary>
        /// Shared by every instance method below. Desconectar acts on it but never clears the
        /// reference, and a later Conectar replaces it with a new object.
        /// </summary>
        private Datos.ConexionServidor conexion;
        /// <summary>
        /// Takes no connection string, so building the facade never touches the database.
        /// </summary>
        public ConexionServidor()
        {
            // Left null on purpose: the object is unusable until Conectar is called.
            conexion = null;
        }
        /// <summary>
        /// Exposes the raw data-layer object, so callers can reach members that this facade does
        /// not wrap. It returns null before Conectar.
        /// </summary>
        public Datos.ConexionServidor Conexion { get { return conexion; } }

        /// <summary>
        /// Null until Conectar. Only the CadenaConexion getter and the analytic query builders read
        /// it.
        /// </summary>
        private string cadenaConexion;
        public string CadenaConexion { get { return cadenaConexion; } }

        /// <summary>
        /// cadenaConexion is assigned before the data-layer object is built. If that constructor
        /// throws, the new string is already stored while conexion keeps its previous value.
        /// </summary>
        public void Conectar(string cadena)
        {
            // The string is kept so the analytic query builders further down can pass it on, since
            // they take it as an argument.
            cadenaConexion = cadena;
            // Every other member that uses conexion depends on this call having run; before it
            // they throw NullReferenceException.
            conexion = new Datos.ConexionServidor(cadena);
        }
        /// <summary>
        /// Because conexion is not set back to null, later calls still reach the same data-layer
        /// object after this one.
        /// </summary>
        public void Desconectar()
        {
            // Throws NullReferenceException if Conectar has not run first, because conexion stays
            // null until then.
            conexion.Desconectar();
        }

        /// <summary>
        /// For example, user "u", password "p", server "h" and schema "s" give
        /// server=h;database=s;uid=u;pwd=p;port=3306;SslMode=Preferred;persistsecurityinfo=True. It
        /// reads no instance state, so it can be called before Conectar.
        /// </summary>
        public string getCadenaConexion(string user,string password, string server,string schema="",string port = "3306")
        {
            // Builds a MySQL-style connection string by plain concatenation, so a value holding
            // ';' or '=' would add or override keys. With schema left empty the string has
            // "database=;", and port defaults to "3306" when not given.
            return "server=" + server + ";database=" + schema + ";uid=" + user + ";pwd=" + password + ";port=" + port + ";SslMode=Preferred;persistsecurityinfo=True";
        }
        /// <summary>
        /// These listing views take no filter. Each returns the DataTable built by the data layer
        /// without change.
        /// </summary>
        public System.Data.DataTable getAllConexionesView()
        {
            return conexion.getAllConexionesView();
        }
        public System.Data.DataTable getAllServidoresView()
        {
            return conexion.getAllServidoresView();
        }
        public System.Data.DataTable getAllDriversView()
        {
            return conexion.getAllDriversView();
        }
        /// <summary>
        /// id_conexion is not checked here; an unknown id reaches the data layer as given.
        /// </summary>
        public System.Data.DataTable getAllCamposView(int id_conexion)
        {
            return conexion.getAllCamposView(id_conexion);
        }
        /// <summary>
        /// key and value both default to null and are passed on as given, so a key with no value,
        /// or a value with no key, also goes through unchecked.
        /// </summary>
        public System.Data.DataTable getTableBy(String table, String key = null, Object value = null)
        {
            return conexion.getTableBy(table, key, value);
        }
        /// <summary>
        /// mesesAtras and tipo are not range-checked here, and the string result comes back
        /// untouched.
        /// </summary>
        public string casarUidsAnalitica(int mesesAtras, string tipo)
        {
            return conexion.casarUidsAnalitica(mesesAtras, tipo);
        }
        public System.Data.DataTable verificarAnaliticaResumen(int mesesAtras, string tipo)
        {
            return conexion.verificarAnaliticaResumen(mesesAtras, tipo);
        }
        /// <summary>
        /// When the caller gives no slot, -1 is what gets sent on.
        /// </summary>
        public System.Data.DataTable reconciliarAnalitica(int mesesAtras, string tipo, int slot = -1)
        {
            return conexion.reconciliarAnalitica(mesesAtras, tipo, slot);
        }
        /// <summary>
        /// These one-line members send every argument on in the same order and return the data
        /// layer's result directly.
        /// </summary>
        public int reconNumSlots(string tipo) { return conexion.reconNumSlots(tipo); }
        public string reconSlotLabel(string tipo, int slot) { return conexion.reconSlotLabel(tipo, slot); }
        /// <summary>
        /// The two bool flags travel beside asiento and proyecto. This layer does not blank those
        /// values when a flag is false, so the data layer receives both.
        /// </summary>
        public System.Data.DataTable getCotejoApunteSage(int empresa, int ejercicio, int periodo, string proyecto, string comentario, long asiento, bool usaAsiento, bool usaProyecto) { return conexion.getCotejoApunteSage(empresa, ejercicio, periodo, proyecto, comentario, asiento, usaAsiento, usaProyecto); }
        public System.Data.DataTable getApuntesFaltantes(int mesesAtras, string tipo) { return conexion.getApuntesFaltantes(mesesAtras, tipo); }
        /// <summary>
        /// idSageCol is passed as plain text naming what to update, and the int result is returned
        /// unchanged.
        /// </summary>
        public int actualizarUidApunte(long id, string idSageCol, string uid) { return conexion.actualizarUidApunte(id, idSageCol, uid); }
        /// <summary>
        /// apunte is a string here while asiento is a long; both go on as given.
        /// </summary>
        public System.Data.DataTable getApunteLogInfo(int ejercicio, int periodo, long asiento, string apunte, string comentario)
        {
            return conexion.getApunteLogInfo(ejercicio, periodo, asiento, apunte, comentario);
        }
        /// <summary>
        /// importeCol is a text name like idSageCol, and importeSage goes on as a decimal with no
        /// rounding here.
        /// </summary>
        public int resolverPrevaleceSage(long id, string idSageCol, string importeCol, string uid, decimal importeSage)
        {
            return conexion.resolverPrevaleceSage(id, idSageCol, importeCol, uid, importeSage);
        }
        public System.Data.DataTable getAsuntosEquivalencia(bool soloSinEquiv, string filtro) { return conexion.getAsuntosEquivalencia(soloSinEquiv, filtro); }
        public System.Data.DataTable getAsuntosAnaliticosCandidatos(bool soloGenerales, string filtro) { return conexion.getAsuntosAnaliticosCandidatos(soloGenerales, filtro); }
        /// <summary>
        /// tambienAR is forwarded as is, so any extra update it triggers happens in the data layer
        /// in the same call.
        /// </summary>
        public int setAsuntoAnaliticoEquiv(int idAsunto, int idEquiv, bool tambienAR) { return conexion.setAsuntoAnaliticoEquiv(idAsunto, idEquiv, tambienAR); }
        public System.Data.DataTable getUsoAnaliticoGranel(int mesesAtras) { return conexion.getUsoAnaliticoGranel(mesesAtras); }
        public System.Data.DataTable getAnaliticosRequeridosGranel(int mesesAtras) { return conexion.getAnaliticosRequeridosGranel(mesesAtras); }
        /// <summary>
        /// The int result is returned directly; this layer does not treat any value as "not found".
        /// </summary>
        public int getIdAsunto(string asunto) { return conexion.getIdAsunto(asunto); }
        public System.Data.DataTable getTotalesTipoProductoGranel() { return conexion.getTotalesTipoProductoGranel(); }

        public System.Data.DataTable getAllParametrosByConexion(int id_conexion)
        {
            var res = new System.Data.DataTable();
            // A fresh Datos.Conexion is built over the same ConexionDB that conexion exposes.
            // GetById loads it, and GetAllParametros then reads from that loaded object, so the
            // read depends on the load having succeeded.
            Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB);
            // An unknown id_conexion gives an empty DataTable with no columns rather than null, so
            // callers can bind it without a null check.
            if (con.GetById(id_conexion))
            {
                res = con.GetAllParametros();
            }
            return res;
        }
        /// <summary>
        /// Follows the same load-then-read steps as getAllParametrosByConexion, reading values
        /// instead of the parameter list.
        /// </summary>
        public System.Data.DataTable getAllParametrosValoresByConexion(int id_conexion)
        {
            var res = new System.Data.DataTable();
            Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB);
            // Same rule as above: an id that is not found returns an empty, column-less table.
            if (con.GetById(id_conexion))
            {
                res = con.GetAllParametrosValores();
            }
            return res;
        }
        /// <summary>
        /// The value is attached through the loaded connection object, so id_parametro and valor
        /// are only sent once GetById has found id_conexion.
        /// </summary>
        public bool addParametroValor(int id_conexion,int id_parametro, string valor)
        {
            Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB);
            // Returns false both when the connection does not exist and when the insert fails, so
            // callers cannot tell the two cases apart.
            if (con.GetById(id_conexion))
            {
                return con.AddParametro(id_parametro, valor);
            }
            return false;
        }
        /// <summary>
        /// Uses the same load-first order as addParametroValor; the delete runs on the loaded
        /// connection object, keyed by id_parametro.
        /// </summary>
        public bool deleteParametroValor(int id_conexion,int id_parametro)
        {
            Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB);
            // False covers a missing connection as well as a failed delete.
            if (con.GetById(id_conexion))
            {
                return con.DeleteParametro(id_parametro);
            }
            return false;
        }


        //servidores
        public bool addServidor(string ip,string nombre,int port,string user,string password,string host_name,int? id=null)
        {
            // A null id is passed through, which leaves the choice of key to Datos.Servidor.Add.
            Datos.Servidor serv = new Datos.Servidor(conexion.ConexionDB, id, ip, nombre, port, user, password, host_name);
            // No referenced row is loaded before this insert, unlike the parameter, driver and
            // connection methods, and the bool from Add comes back directly.
            return serv.Add();
        }
        /// <summary>
        /// id is required here, while oldID may still be null; what a null oldID means is left to
        /// Datos.Servidor.Update.
        /// </summary>
        public bool updateServidor(string ip, string nombre, int port, string user, string password, string host_name,int id, int? oldID)
        {
            Datos.Servidor serv = new Datos.Servidor(conexion.ConexionDB, id, ip, nombre, port, user, password, host_name);
            // oldID lets the key itself change: the row is looked up by oldID and written with id.
            return serv.Update(oldID);
        }
        /// <summary>
        /// puerto_pre is nullable and goes on as given, so a null port reaches the data layer
        /// unchanged.
        /// </summary>
        public bool updateServidorPre(int id_servidor, string ip_pre, int? puerto_pre)
        {
            return conexion.updateServidorPre(id_servidor, ip_pre, puerto_pre);
        }
        /// <summary>
        /// id_programa is not checked here; the DataTable comes back as the data layer builds it.
        /// </summary>
        public System.Data.DataTable getUltimaImportacionPrograma(int id_programa)
        {
            return conexion.getUltimaImportacionPrograma(id_programa);
        }
        /// <summary>
        /// It returns nothing, and there is no try/catch here, so any exception from the data layer
        /// reaches the caller.
        /// </summary>
        public void RegistrarLatidoServicio(string host, string version, bool arranque)
        {
            conexion.RegistrarLatidoServicio(host, version, arranque);
        }
        public bool deleteServidor(int? id)
        {
            // The Datos.Servidor starts with only the ConexionDB and is filled by GetBy, so Delete
            // acts on the row that was just loaded.
            Datos.Servidor serv = new Datos.Servidor(conexion.ConexionDB);
            // A null or unknown id makes the lookup fail, and the method returns false without
            // deleting anything.
            if (serv.GetBy("id_servidor", id))
            {
                return serv.Delete();
            }
            return false;
        }


        //drivers
        public bool addDriver(int id_driver_tipo , string driver, int? id = null)
        {
            Datos.DriverTipo dt = new Datos.DriverTipo(conexion.ConexionDB);
            // The driver type must exist before the driver is built, because the Datos.Driver
            // takes the loaded DriverTipo object and not just its id.
            if(dt.GetBy("id_driver_tipo", id_driver_tipo))
            {
                // id may be null and is passed through, as in addServidor.
                Datos.Driver driv = new Datos.Driver(conexion.ConexionDB, id, dt, driver);
                return driv.Add();
            }
            return false;
        }
        /// <summary>
        /// oldID defaults to null here, whereas updateServidor requires it as an argument even
        /// though it may be null.
        /// </summary>
        public bool updateDriver(int id, int id_driver_tipo, string driver, int? oldID = null)
        { 
            Datos.DriverTipo dt = new Datos.DriverTipo(conexion.ConexionDB);
            // Same check as in addDriver; an unknown type returns false and nothing is updated.
            if (dt.GetBy("id_driver_tipo", id_driver_tipo))
            {
                Datos.Driver driv = new Datos.Driver(conexion.ConexionDB, id, dt, driver);
                return driv.Update(oldID);
            }
            return false;
        }
        public bool deleteDriver(int? id)
        {
            // Uses the same lookup-then-delete order as deleteServidor, keyed on id_driver.
            Datos.Driver driv = new Datos.Driver(conexion.ConexionDB);
            if (driv.GetBy("id_driver", id))
            {
                return driv.Delete();
            }
            return false;
        }

        // ===== Ejecución del programa =====

        public long crearProgramaEjecucion(int id_programa, string host, bool esManual)
        {
            // The long result has the same type as the id_ejecucion taken by
            // setImportacionEjecucion and cerrarProgramaEjecucion. This class does not keep it, so
            // the caller must hold it between those calls.
            return conexion.crearProgramaEjecucion(id_programa, host, esManual);
        }

        public bool setImportacionEjecucion(long id_importacion, long id_ejecucion)
        {
            return conexion.setImportacionEjecucion(id_importacion, id_ejecucion);
        }

        /// <summary>
        /// The three counts are not checked against each other here, and a null procedimientoOk is
        /// passed on as null.
        /// </summary>
        public bool cerrarProgramaEjecucion(long id_ejecucion, string estado, int nVolcados, int nOk, int nError, int? procedimientoOk)
        {
            return conexion.cerrarProgramaEjecucion(id_ejecucion, estado, nVolcados, nOk, nError, procedimientoOk);
        }

        // ===== Copia de seguridad =====

        public bool getModeloBak(int id_conexion) { return conexion.getModeloBak(id_conexion); }

        /// <summary>
        /// Uses the same id_conexion key as getModeloBak; valor is sent as a bool.
        /// </summary>
        public bool setModeloBak(int id_conexion, bool valor) { return conexion.setModeloBak(id_conexion, valor); }

        /// <summary>
        /// The string result is returned unchanged; this layer does not substitute a default for an
        /// empty result.
        /// </summary>
        public string getEsquemaDestinoFrecuente(int id_conexion) { return conexion.getEsquemaDestinoFrecuente(id_conexion); }

        public bool getDestinoUsaPrefijo(int id_conexion) { return conexion.getDestinoUsaPrefijo(id_conexion); }

        // ===== Volcado completo =====

        public string getPksDeTabla(int id_tabla) { return conexion.getPksDeTabla(id_tabla); }

        /// <summary>
        /// id_esquema is an int here, although addEsquema returns a ulong, so a caller holding that
        /// result must convert it.
        /// </summary>
        public int getIdTablaPorNombre(int id_esquema, string nombre) { return conexion.getIdTablaPorNombre(id_esquema, nombre); }

        /// <summary>
        /// All three keys go on together, and the int result is returned unchanged.
        /// </summary>
        public int getIdVolcadoPorTablaDestino(int id_tabla, string esquema_destino, string tabla_destino)
        {
            return conexion.getIdVolcadoPorTablaDestino(id_tabla, esquema_destino, tabla_destino);
        }

        /// <summary>
        /// These four volcado lookups each take one key and return the data layer's DataTable
        /// unchanged.
        /// </summary>
        public System.Data.DataTable getOrigenVolcado(int id_volcado) { return conexion.getOrigenVolcado(id_volcado); }

        public System.Data.DataTable getMapeoCamposVolcado(int id_volcado) { return conexion.getMapeoCamposVolcado(id_volcado); }

        public System.Data.DataTable getPkInfoTablaDeVolcado(int id_volcado) { return conexion.getPkInfoTablaDeVolcado(id_volcado); }

        public System.Data.DataTable getKeysDestino(string esquema, string tabla) { return conexion.getKeysDestino(esquema, tabla); }


        //conexiones
        public bool addConexion(string nombre, int id_servidor, int id_driver, int? id = null)
        {
            Datos.Servidor serv = new Datos.Servidor(conexion.ConexionDB);
            Datos.Driver driv = new Datos.Driver(conexion.ConexionDB);
            // Both the server and the driver must load. The && short-circuits, so the driver is
            // not looked up when the server is missing.
            if (serv.GetBy("id_servidor", id_servidor) && driv.GetBy("id_driver",id_driver))
            {
                // The loaded serv and driv objects, not their ids, go into the new Datos.Conexion,
                // which is why both lookups must succeed first.
                Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB, id, nombre, serv, driv);
                return con.Add();
            }
            return false;
        }
        public bool updateConexion(int id, string nombre, int id_servidor, int id_driver, int? oldID = null)
        {
            Datos.Servidor serv = new Datos.Servidor(conexion.ConexionDB);
            Datos.Driver driv = new Datos.Driver(conexion.ConexionDB);
            // An update needs both referenced rows as well; if either is missing it returns false.
            if (serv.GetBy("id_servidor", id_servidor) && driv.GetBy("id_driver", id_driver))
            {
                // The same loaded objects are used for the update, and oldID defaults to null as
                // in updateDriver.
                Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB, id, nombre, serv, driv);
                return con.Update(oldID);
            }
            return false;
        }
        public bool deleteConexion(int id)
        {
            Datos.Conexion con = new Datos.Conexion(conexion.ConexionDB);
            // A plain delete of the connection alone. deleteConexionCascada below is the variant
            // that also handles dependants, listed by getDependenciasConexion.
            if (con.GetById(id))
            {
                return con.Delete();
            }
            return false;
        }
        /// <summary>
        /// deleteConexionCascada returns a string rather than the bool that deleteConexion returns.
        /// </summary>
        public System.Data.DataTable getDependenciasConexion(int id_conexion) { return conexion.getDependenciasConexion(id_conexion); }
        public string deleteConexionCascada(int id_conexion) { return conexion.deleteConexionCascada(id_conexion); }


        // ESQUEMA
        public ulong addEsquema(int id_conexion, String esquema)
        {
            // The ulong result has the type that addTabla takes as id_esquema, so a schema can be
            // added and its tables attached in sequence.
            return conexion.addEsquema(id_conexion, esquema);
        }
        public ulong addTabla(ulong id_esquema, String tabla)
        {
            // The ulong returned matches the id_tabla that addCampo and getCampoId take.
            return conexion.addTabla(id_esquema, tabla);
        }
        /// <summary>
        /// This overload also carries esquemaSql and esVista; the shorter one above sends neither.
        /// </summary>
        public ulong addTabla(ulong id_esquema, String tabla, String esquemaSql, bool esVista)
        {
            return conexion.addTabla(id_esquema, tabla, esquemaSql, esVista);
        }
        /// <summary>
        /// id_tipo is a ulong, the same type that addCampoTipo returns. longitud_t and longitud_n
        /// are passed on without any check here.
        /// </summary>
        public ulong addCampo(ulong id_tabla, String campo, ulong id_tipo,bool IsKey,int longitud_t,int longitud_n)
        {
            return conexion.addCampo(id_tabla, campo, id_tipo, IsKey, longitud_t, longitud_n);
        }


        public ulong addCampoTipo(String tipo)
        {
            return conexion.addCampoTipo(tipo);
        }
        /// <summary>
        /// The ulong result is returned directly; this layer does not treat any value as a missing
        /// field.
        /// </summary>
        public ulong getCampoId(ulong id_tabla, String nombre)
        {
            return conexion.getCampoId(id_tabla, nombre);
        }
        /// <summary>
        /// Static because it sets a process-wide flag on Datos.ConexionDB, so it affects every
        /// instance, not just this one.
        /// </summary>
        public static void SetEntornoPre(bool pre) { Datos.ConexionDB.EntornoPre = pre; }

        /// <summary>
        /// The Hashtable is non-generic, so callers must cast its keys and values themselves.
        /// </summary>
        public System.Collections.Hashtable getAllCamposTipos()
        {
            return conexion.getAllCamposTipos();
        }
        public bool hasEsquemas(int id_conexion)
        {
            return conexion.hasEsquemas(id_conexion);
        }
        /// <summary>
        /// This wraps the bulk delete only; it does not call hasEsquemas first.
        /// </summary>
        public bool deleteAllEsquemas(int id_conexion)
        {
            return conexion.deleteAllEsquemas(id_conexion);
        }


        //VISTAS
        public System.Data.DataTable getEsquemasConCampos(int id_conexion)
        {
            // These four view getters differ only in their key: the first two are filtered by
            // connection, the last two by schema.
            return conexion.getEsquemasConCampos(id_conexion);
        }
        public System.Data.DataTable getEsquemasConTablas(int id_conexion)
        {
            return conexion.getEsquemasConTablas(id_conexion);
        }
        public System.Data.DataTable getTablasConCampos(int id_esquema)
        {
            return conexion.getTablasConCampos(id_esquema);
        }
        public System.Data.DataTable getTablasConVolcado(int id_esquema)
        {
            return conexion.getTablasConVolcado(id_esquema);
        }
        /// <summary>
        /// It returns nothing, so the only sign of failure a caller can see is an exception.
        /// </summary>
        public void asegurarCacheMetadatos() { conexion.asegurarCacheMetadatos(); }

        /// <summary>
        /// Both schema checks return the data layer's string unchanged.
        /// </summary>
        public string AsegurarEsquemaTrabajo() { return conexion.AsegurarEsquemaTrabajo(); }

        public string RevisarEsquemaTrabajo() { return conexion.RevisarEsquemaTrabajo(); }

        /// <summary>
        /// The two addTablasBulk overloads are chosen at compile time by the list's element type:
        /// plain names here, TablaBulk records below.
        /// </summary>
        public bool addTablasBulk(ulong id_esquema, System.Collections.Generic.List<string> tablas)
        {
            return conexion.addTablasBulk(id_esquema, tablas);
        }
        public bool addTablasBulk(ulong id_esquema, System.Collections.Generic.List<ImportadorBD.Datos.ConexionServidor.TablaBulk> tablas)
        {
            return conexion.addTablasBulk(id_esquema, tablas);
        }
        /// <summary>
        /// id_conexion goes on unchecked; the cached metadata comes back as a DataTable.
        /// </summary>
        public System.Data.DataTable getMetadatosCacheByConexion(int id_conexion)
        {
            return conexion.getMetadatosCacheByConexion(id_conexion);
        }
        /// <summary>
        /// Flattens the metadata into text columns. Lists are joined with ", " and foreign keys
        /// with "; ". For example, an empty Pks list is stored as an empty string, not null.
        /// </summary>
        public bool upsertMetadatosCache(int id_tabla, MetadatosTabla m)
        {
            // Both foreign-key lists are turned into text before the call. A null list in m makes
            // FksTexto throw here, so nothing reaches the data layer in that case.
            string fkS = FksTexto(m.FksSalientes), fkE = FksTexto(m.FksEntrantes);
            // Several adjacent parameters are strings, so swapping two of the joined lists would
            // still compile while sending each list in the other's place.
            return conexion.upsertMetadatosCache(id_tabla, m.NFilas, m.NCampos, m.CamposPorTipoTexto(),
                String.Join(", ", m.Pks), String.Join(", ", m.Uniques),
                String.Join(", ", m.CamposFecha), String.Join(", ", m.CamposIdentity), String.Join(", ", m.CamposNow),
                m.TieneTrigger, fkS, fkE);
        }
        /// <summary>
        /// Each entry becomes "Columna-&gt;TablaRef.ColumnaRef". For example, two keys give
        /// "a-&gt;t.x; b-&gt;u.y", and an empty list gives "".
        /// </summary>
        private static string FksTexto(System.Collections.Generic.List<FkRef> fks)
        {
            var partes = new System.Collections.Generic.List<string>();
            // Input order is kept, so the joined text lists the keys in the same order as fks.
            foreach (FkRef f in fks) partes.Add(f.Columna + "->" + f.TablaRef + "." + f.ColumnaRef);
            return String.Join("; ", partes);
        }


        //volcados
        public System.Data.DataTable getVolcadosByConexionView(int id_conexion)
        {
            // id_conexion selects the volcados listed; the view comes back unchanged.
            return conexion.getVolcadosByConexionView(id_conexion);
        }
        public System.Data.DataTable getVolcadoById(int id_volcado)
        {
            return conexion.getVolcadoById(id_volcado);
        }
        public System.Data.DataTable getAllCamposViewByIdVolcado(int id_volcado)
        {
            return conexion.getAllCamposViewByIdVolcado(id_volcado);
        }

        /// <summary>
        /// id_volcado is last and optional. When it is null the choice of key is left to the data
        /// layer, as with the other add methods.
        /// </summary>
        public bool addVolcado(int id_tabla, string esquema_destino, string tabla_destino, string condicion, bool borrado_previo, bool ejecutar_proc_siempre, string incremental_campo, string incremental_tabla, string tabla_verificar, string campo_verificar,
            string procedimiento = null, int? orden = null, int? id_volcado = null)
        {
            return conexion.addVolcado(id_tabla, esquema_destino, tabla_destino,
                condicion, borrado_previo, ejecutar_proc_siempre, incremental_campo, incremental_tabla, tabla_verificar, campo_verificar,
                procedimiento, orden, id_volcado);
        }
        /// <summary>
        /// old_id is a plain int here, so a caller must always supply the current key, unlike the
        /// nullable oldID of the server and driver updates.
        /// </summary>
        public bool updateVolcado(int id_volcado, int old_id, int id_tabla, string esquema_destino, string tabla_destino,
            string condicion, bool borrado_previo, bool ejecutar_proc_siempre, string incremental_campo, string incremental_tabla, string tabla_verificar, string campo_verificar,
            string procedimiento = null, int? orden = null)
        {
            return conexion.updateVolcado(id_volcado, old_id, id_tabla, esquema_destino, tabla_destino,
                condicion, borrado_previo, ejecutar_proc_siempre, incremental_campo, incremental_tabla, tabla_verificar, campo_verificar,
                procedimiento, orden);
        }
        /// <summary>
        /// Plain delete; deleteVolcadoCascada below is the variant that returns a string, and
        /// getDependenciasVolcado lists the related rows.
        /// </summary>
        public bool deleteVolcado(int id_volcado)
        {
            return conexion.deleteVolcado(id_volcado);
        }
        public System.Data.DataTable getDependenciasVolcado(int id_volcado) { return conexion.getDependenciasVolcado(id_volcado); }
        public string deleteVolcadoCascada(int id_volcado) { return conexion.deleteVolcadoCascada(id_volcado); }

        /// <summary>
        /// nombre_campo_bd is passed as text alongside the two ids, with no check here that it
        /// matches id_campo.
        /// </summary>
        public bool addCampoVolcado(int id_volcado, int id_campo, string nombre_campo_bd)
        {
            return conexion.addCampoVolcado(id_volcado, id_campo, nombre_campo_bd);
        }
        /// <summary>
        /// Adds every field in one data-layer call; this layer does not loop over the fields
        /// itself.
        /// </summary>
        public bool addAllCamposVolcado(int id_volcado)
        {
            return conexion.addAllCamposVolcado(id_volcado);
        }
        public bool deleteCampoVolcado(int id_volcado, int id_campo)
        {
            return conexion.deleteCampoVolcado(id_volcado, id_campo);
        }
        /// <summary>
        /// The DataTable for id_volcado comes back exactly as the data layer returns it.
        /// </summary>
        public System.Data.DataTable getCamposTiposMySQLByIdVolcado(int id_volcado)
        {
            return conexion.getCamposTiposMySQLByIdVolcado(id_volcado);
        }
        /// <summary>
        /// forzarManual and id_programa go straight to the data layer. A null id_programa is
        /// allowed, since it defaults to null here.
        /// </summary>
        public ulong CrearImportacion(int id_volcado, int? id_programa = null, bool forzarManual = false)
        {
            return conexion.CrearImportacion(id_volcado, id_programa, forzarManual);
        }
        /// <summary>
        /// campo names what is set and valor is an untyped object, so nothing here checks that the
        /// value suits that field.
        /// </summary>
        public bool updateImportacion(ulong id_importacion, string campo, Object valor)
        {
            return conexion.updateImportacion(id_importacion, campo, valor);
        }
        /// <summary>
        /// id_volcado is not checked here; the destination fields come back as the data layer
        /// returns them.
        /// </summary>
        public System.Data.DataTable getCamposDestinoByIdVolcado(int id_volcado)
        {
            return conexion.getCamposDestinoByIdVolcado(id_volcado);
        }

        //programacion
        public System.Data.DataTable getProgramasVolcadosByPrograma(int id_programa)
        {
            // The two program-volcado getters take the same id_programa; the second asks the data
            // layer only for the selected rows.
            return conexion.getProgramasVolcadosByPrograma(id_programa);
        }
        public System.Data.DataTable getProgramasVolcadosSeleccionadosByPrograma(int id_programa)
        {
            return conexion.getProgramasVolcadosSeleccionadosByPrograma(id_programa);
        }
        /// <summary>
        /// idEjecucion 0 is the default value; agrupar defaults to true.
        /// </summary>
        public System.Data.DataTable getAllImportacionesView(int limit = 100, string servidor = null, bool agrupar = true, string programa = null, long idEjecucion = 0)
        {
            return conexion.getAllImportacionesView(limit, servidor, agrupar, programa, idEjecucion);
        }
        /// <summary>
        /// limit defaults to 100, and the two filters default to null when not given.
        /// </summary>
        public System.Data.DataTable getAllEjecucionesView(int limit = 100, string servidor = null, string programa = null)
        {
            return conexion.getAllEjecucionesView(limit, servidor, programa);
        }
        public System.Data.DataTable getAllProgramasView(string servidor = null)
        {
            return conexion.getAllProgramasView(servidor);
        }
        public System.Data.DataTable getAllProgramasActivosView()
        {
            return conexion.getAllProgramasActivosView();
        }
        public System.Data.DataTable getAllConexionesCuentaView()
        {
            return conexion.getAllConexionesCuentaView();
        }
        /// <summary>
        /// The three intradiario values are independent nullables, so any subset can be sent; no
        /// consistency between them is checked here.
        /// </summary>
        public bool addPrograma(string nombre, DateTime fh_inicio, bool habilitado, int id_conexion, int id_periocidad,
            bool ejecutar_proc_siempre, int id_servidor_ejecucion, bool is_verificacion,
            string procedimiento = null, DateTime? fh_fin = null, int? intradiario_intervalo_minutos = null, TimeSpan? intradiario_hora_desde = null, TimeSpan? intradiario_hora_hasta = null, int? id_programa = null)
        {
            return conexion.addPrograma(nombre, fh_inicio, habilitado, id_conexion, id_periocidad,
            ejecutar_proc_siempre, id_servidor_ejecucion, is_verificacion, procedimiento, fh_fin, intradiario_intervalo_minutos, intradiario_hora_desde, intradiario_hora_hasta, id_programa);
        }
        /// <summary>
        /// old_id comes first and id_programa last and optional, so a program can be written under
        /// a new key.
        /// </summary>
        public bool updatePrograma(int old_id,string nombre, DateTime fh_inicio, bool habilitado, int id_conexion, int id_periocidad,
            bool ejecutar_proc_siempre, int id_servidor_ejecucion, bool is_verificacion,
            string procedimiento = null, DateTime? fh_fin = null, int? intradiario_intervalo_minutos = null, TimeSpan? intradiario_hora_desde = null, TimeSpan? intradiario_hora_hasta = null, int? id_programa = null)
        {
            return conexion.updatePrograma(old_id,nombre, fh_inicio, habilitado, id_conexion, id_periocidad,
            ejecutar_proc_siempre, id_servidor_ejecucion, is_verificacion, procedimiento, fh_fin, intradiario_intervalo_minutos, intradiario_hora_desde, intradiario_hora_hasta, id_programa);
        }
        public bool deletePrograma(int id_programa)
        {
            return conexion.deletePrograma(id_programa);
        }
        /// <summary>
        /// One pair of ids per call; addAllProgramasVolcados below adds them all at once for a
        /// program.
        /// </summary>
        public bool addProgramaVolcado(int id_programa, int id_volcado)
        {
            return conexion.addProgramaVolcado(id_programa, id_volcado);
        }
        /// <summary>
        /// deleteAllProgramasVolcados and addAllProgramasVolcados each take only id_programa and
        /// return the data layer's bool.
        /// </summary>
        public bool deleteAllProgramasVolcados(int id_programa)
        {
            return conexion.deleteAllProgramasVolcados(id_programa);
        }
        public bool addAllProgramasVolcados(int id_programa)
        {
            return conexion.addAllProgramasVolcados(id_programa);
        }
        public bool deleteProgramaVolcado(int id_programa, int id_volcado)
        {
            return conexion.deleteProgramaVolcado(id_programa, id_volcado);
        }
        /// <summary>
        /// RectificacionTiempoHoras defaults to 0; the id_importacion_excluido default of 0 and the
        /// reiniciar flag go to the data layer unchanged.
        /// </summary>
        public DateTime getUltimaFechaHoraImportacion(int id_volcado, ulong id_importacion_excluido = 0, bool reiniciar = false, int RectificacionTiempoHoras=0)
        {
            return conexion.getUltimaFechaHoraImportacion(id_volcado, id_importacion_excluido, reiniciar, RectificacionTiempoHoras);
        }
        /// <summary>
        /// id_importacion is a ulong, matching what CrearImportacion returns.
        /// </summary>
        public bool addImportacionVariable(ulong id_importacion, int id_variable, string valor)
        {
            return conexion.addImportacionVariable(id_importacion, id_variable, valor);
        }
        /// <summary>
        /// The variable methods pass name and value on as given; no uniqueness check on nombre is
        /// made here.
        /// </summary>
        public bool addVariable(string nombre, String valor)
        {
            return conexion.addVariable(nombre, valor);
        }
        public bool updateVariable(int id_variable, string nombre, String valor)
        {
            return conexion.updateVariable(id_variable, nombre, valor);
        }
        public bool deleteVariable(int id_variable)
        {
            return conexion.deleteVariable(id_variable);
        }

        /// <summary>
        /// Separate from getAllProgramasActivosView; the two call different data-layer methods.
        /// </summary>
        public System.Data.DataTable getAllProgramasActivos()
        {
            return conexion.getAllProgramasActivos();
        }
        /// <summary>
        /// The table name goes on as plain text.
        /// </summary>
        public bool deleteTable(string table)
        {
            return conexion.deleteTable(table);
        }
        /// <summary>
        /// id_volcado is a String here, unlike the int used by the other volcado methods, and is
        /// passed on as text.
        /// </summary>
        public bool comparar(String esquema_origen, String tabla_origen, String esquema_dest, String tabla_dest, string campo_union, String id_volcado,int id_programa)
        {
            return conexion.comparar(esquema_origen, tabla_origen, esquema_dest, tabla_dest, campo_union, id_volcado,id_programa);
        }
        /// <summary>
        /// valor is an int rather than a bool, so the data layer receives whatever integer the
        /// caller passes.
        /// </summary>
        public bool habilitarPrograma(int id_programa,int valor)
        {
            return conexion.habilitarPrograma(id_programa, valor);
        }
        public bool log(int id_programa, string msg)
        {
            return conexion.log(id_programa, msg);
        }
        /// <summary>
        /// The int returned is the data layer's result, passed back unchanged.
        /// </summary>
        public int MarcarImportacionesHuerfanasEnProceso()
        {
            return conexion.MarcarImportacionesHuerfanasEnProceso();
        }
        /// <summary>
        /// versionApp is last and optional; a null value is passed on as null.
        /// </summary>
        public bool InsertarLogErrorServicio(string hostName, string nivel, string mensaje, string excepcion,
            int threadId, string archivoLog, string lineaHash, DateTime fhEvento, string versionApp = null)
        {
            return conexion.InsertarLogErrorServicio(hostName, nivel, mensaje, excepcion, threadId, archivoLog, lineaHash, fhEvento, versionApp);
        }

        public bool AsegurarColumnaVersionLog()
        {
            return conexion.AsegurarColumnaVersionLog();
        }

        /// <summary>
        /// All five filters go on as given; limite is not range-checked here.
        /// </summary>
        public System.Data.DataTable getLogErrores(string nivel, string texto, bool agrupar, int limite, string host)
        {
            return conexion.getLogErrores(nivel, texto, agrupar, limite, host);
        }
        public System.Data.DataTable getHostsLog()
        {
            return conexion.getHostsLog();
        }
        /// <summary>
        /// The two per-program flag updates each take one bool and return the data layer's bool.
        /// </summary>
        public bool updateProgramaContinuarSiError(int id_programa, bool continuar)
        {
            return conexion.updateProgramaContinuarSiError(id_programa, continuar);
        }
        public bool updateProgramaForzarBorradoPrevio(int id_programa, bool forzar)
        {
            return conexion.updateProgramaForzarBorradoPrevio(id_programa, forzar);
        }

        // ===== Catálogo global de campo =====
        public System.Data.DataTable getMapeoTipoMySQL(string tipoNet)
        {
            return conexion.getMapeoTipoMySQL(tipoNet);
        }
        /// <summary>
        /// tipoNet is text, and the int result comes back unchanged.
        /// </summary>
        public int actualizarTipoCampoCatalogo(int id_volcado, string campoOrigen, string tipoNet)
        {
            return conexion.actualizarTipoCampoCatalogo(id_volcado, campoOrigen, tipoNet);
        }
        public bool TieneColumnasMonitor()
        {
            return conexion.TieneColumnasMonitor();
        }
        public System.Data.DataTable getServidorParaEdicion(int id_servidor)
        {
            return conexion.getServidorParaEdicion(id_servidor);
        }
        /// <summary>
        /// The user name and password go to the data layer as given; this layer keeps neither.
        /// </summary>
        public int repararPasswordCorrupta(string usuario, string password)
        {
            return conexion.repararPasswordCorrupta(usuario, password);
        }
        public long getMaxIdImportacion()
        {
            return conexion.getMaxIdImportacion();
        }
        /// <summary>
        /// The two in-progress checks differ only in scope: one program, or any program.
        /// </summary>
        public bool hayImportacionEnProcesoPrograma(int id_programa)
        {
            return conexion.hayImportacionEnProcesoPrograma(id_programa);
        }
        public bool hayImportacionEnProceso()
        {
            return conexion.hayImportacionEnProceso();
        }
        /// <summary>
        /// valorDefault is handed down with the key; this layer applies no fallback of its own.
        /// </summary>
        public int getConfigAppInt(string clave, int valorDefault)
        {
            return conexion.getConfigAppInt(clave, valorDefault);
        }

        // ===== Analizador de anchos de columna destino =====
        public System.Data.DataTable AnalizarAnchosDestino()
        {
            return conexion.AnalizarAnchosDestino();
        }
        /// <summary>
        /// nuevoAncho and notNull go on unchecked, and the string result comes back unchanged.
        /// </summary>
        public string EstrecharColumna(string esquema, string tabla, string columna, int nuevoAncho, bool notNull)
        {
            return conexion.EstrecharColumna(esquema, tabla, columna, nuevoAncho, notNull);
        }

        // ===== Progreso por volcado =====
        public System.Data.DataTable getProgresoEjecucion(System.Collections.Generic.List<int> idProgramas, long baseline)
        {
            // The list is passed as the same object, so the data layer sees the caller's list.
            return conexion.getProgresoEjecucion(idProgramas, baseline);
        }
        public System.Data.DataTable getProgresoVolcadoManual(int idVolcado, long baseline)
        {
            return conexion.getProgresoVolcadoManual(idVolcado, baseline);
        }

        // ===== Gestión del log de errores =====
        public int borrarLogErrores(string ambito, string host = null)
        {
            // host defaults to null when the caller does not give one.
            return conexion.borrarLogErrores(ambito, host);
        }
        public int PurgarLogErroresMeses(int meses)
        {
            return conexion.PurgarLogErroresMeses(meses);
        }
        /// <summary>
        /// The host name goes on as given, and the bool result comes back unchanged.
        /// </summary>
        public bool ReclamarPurgaLog(string host)
        {
            return conexion.ReclamarPurgaLog(host);
        }

        // ===== Analítica =====

        public System.Data.DataTable generarConsultasAnalitica(int incremental)
        {
            // These overloads add the stored cadenaConexion. That makes them depend on Conectar
            // having run, and not only on conexion being set.
            return conexion.generarConsultasAnalitica(incremental, cadenaConexion);
        }

        public System.Data.DataTable generarConsultasAnalitica(int incremental, int ejercicio, int mes)
        {
            // This variant restricts the run to one exercise and month; the overload above takes
            // only the incremental flag.
            return conexion.generarConsultasAnalitica(incremental, cadenaConexion, ejercicio, mes);
        }

        /// <summary>
        /// It returns nothing, so callers learn of a failure only through an exception.
        /// </summary>
        public void asegurarEsquemaAnalitica()
        {
            conexion.asegurarEsquemaAnalitica();
        }

        public System.Data.DataTable getResumenPlanAnalitica(string tipo, int ejercicio, int periodo)
        {
            return conexion.getResumenPlanAnalitica(tipo, ejercicio, periodo);
        }

        /// <summary>
        /// The int result comes back unchanged.
        /// </summary>
        public int borrarPlanAnalitica(string tipo, int ejercicio, int periodo)
        {
            return conexion.borrarPlanAnalitica(tipo, ejercicio, periodo);
        }

        /// <summary>
        /// The DataRow is passed as the same object; tipo goes alongside it unchanged.
        /// </summary>
        public bool insertarPlanAnalitica(System.Data.DataRow d, string tipo)
        {
            return conexion.insertarPlanAnalitica(d, tipo);
        }

        public System.Data.DataTable getPlanPendienteAnalitica(string tipo, int ejercicio, int periodo)
        {
            return conexion.getPlanPendienteAnalitica(tipo, ejercicio, periodo);
        }

        /// <summary>
        /// All six uid strings go on positionally, so their order must match the data-layer method.
        /// </summary>
        public bool actualizarPlanCargado(long id, long asiento, string uidPerdA, string uidPerdC, string uidIrrA,
            string uidIrrC, string uidGranel, string uidGranelC)
        {
            return conexion.actualizarPlanCargado(id, asiento, uidPerdA, uidPerdC, uidIrrA, uidIrrC, uidGranel, uidGranelC);
        }

        public System.Data.DataTable getProyectosPlanPendiente(string tipo, int ejercicio, int periodo)
        {
            return conexion.getProyectosPlanPendiente(tipo, ejercicio, periodo);
        }

        /// <summary>
        /// The _EAR pair mirrors generarConsultasAnalitica: one overload takes only the flag, the
        /// other adds ejercicio and mes, and both pass on cadenaConexion.
        /// </summary>
        public System.Data.DataTable generarConsultasAnalitica_EAR(int incremental)
        {
            return conexion.generarConsultasAnalitica_EAR(incremental, cadenaConexion);
        }

        public System.Data.DataTable generarConsultasAnalitica_EAR(int incremental, int ejercicio, int mes)
        {
            return conexion.generarConsultasAnalitica_EAR(incremental, cadenaConexion, ejercicio, mes);
        }

        /// <summary>
        /// The DataRow goes on as the same object, and nothing is returned.
        /// </summary>
        public void insertarLogAnalitica(System.Data.DataRow datos)
        {
            conexion.insertarLogAnalitica(datos);
        }

        /// <summary>
        /// The short id_volcado is handed down, and a ushort comes back unchanged.
        /// </summary>
        public ushort generar_id_conexion(short id_volcado)
        {
            return conexion.generar_id_conexion(id_volcado);
        }

        public System.Data.DataTable generarConsultasAnaliticaSinGuardar(int ejercicio = 0, int periodo = 0)
        {
            // An ejercicio or periodo of 0 is the default that gets passed along.
            return conexion.generarConsultasAnaliticaSinGuardar(cadenaConexion, ejercicio, periodo);
        }

        /// <summary>
        /// Like insertarLogAnalitica, it passes the same DataRow object and returns nothing.
        /// </summary>
        public void updateLogAnalitica(System.Data.DataRow datos)
        {
            conexion.updateLogAnalitica(datos);
        }

        /// <summary>
        /// Returns nothing, so any outcome is visible only through changes the data layer makes or
        /// an exception it throws.
        /// </summary>
        public void validacionAnalitica(System.Data.DataRow datos)
        {
            conexion.validacionAnalitica(datos);
        }

        public System.Data.DataTable SelectEjercicioPeriodoAnalitica(int Ejercicio, int NumeroPeriodo)
        {
            // Rows of murano.carga_analitica_sage for that exercise and period, in id order; the
            // data-layer method has the same name starting in lower case.
            return conexion.selectEjercicioPeriodoAnalitica(Ejercicio, NumeroPeriodo);
        }

        public System.Data.DataTable SelectDeleteEnImportacion(String query)
        {
            // The query text goes to the data layer as it is; this layer builds nothing and checks
            // nothing.
            return conexion.SelectDeleteEnImportacion(query);
        }
    }
}
