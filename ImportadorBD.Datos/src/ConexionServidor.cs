/*
 * Reads and updates the import tool's own catalog database (connections, servers, drivers, fields,
 * dumps and import runs) using MySQL-dialect SQL, and also inspects and alters destination tables
 * through information_schema. Every method follows the same path: it gets a DbCommand from the
 * shared ConexionDB, sets the SQL and any parameters, and runs it with ExecuteDataTable,
 * ExecuteScalar or ExecuteNonQuery. Most methods catch exceptions and return a neutral value such
 * as 0, "", false or a DataTable with no columns, often after logging through DatosTrace.
 * hayImportacionEnProceso is the exception and returns true on error. The progress queries depend
 * on the cached result of TieneColumnasMonitor and on a baseline id, which getMaxIdImportacion can
 * supply beforehand.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;

namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {
        public ConexionODBC conexionODBC;
        /// <summary>
        /// Catalog connection behind every query and transaction call in this class; created once
        /// in the constructor and used by all methods that follow.
        /// </summary>
        public ConexionDB ConexionDB;

        /// <summary>
        /// Only ConexionDB is built from the connection string; conexionODBC keeps its default null
        /// here.
        /// </summary>
        public ConexionServidor(string cadena)
        {
            ConexionDB = new ConexionDB(cadena);
        }

        public void Desconectar()
        {
            ConexionDB.Desconectar();
        }

        /// <summary>
        /// Transactions act on the same ConexionDB that runs every query here, so each startTrans
        /// needs a matching commitTrans or rollbackTrans on this object.
        /// </summary>
        public void startTrans()
        {
            ConexionDB.startTrans();
        }

        public void commitTrans()
        {
            ConexionDB.commitTrans();
        }

        public void rollbackTrans()
        {
            ConexionDB.rollbackTrans();
        }

        /// <summary>
        /// One row per connection, ordered by id. Every join is INNER, so a connection is left out
        /// if its server, its driver or the driver's type row is missing. The drivers_tipos join
        /// adds no columns and only acts as that filter.
        /// </summary>
        public DataTable getAllConexionesView()
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText =
                "SELECT c.id_conexion AS `Id`, " +
                "c.nombre AS `Nombre`, " +
                "s.nombre AS `Servidor destino`, " +
                "d.driver AS `Driver` " +
                "FROM conexiones AS c " +
                "INNER JOIN servidores AS s ON s.id_servidor = c.id_servidor_destino " +
                "INNER JOIN drivers AS d ON d.id_driver = c.id_driver " +
                "INNER JOIN drivers_tipos AS dt ON dt.id_driver_tipo = d.id_driver_tipo " +
                "ORDER BY c.id_conexion";

            return ConexionDB.ExecuteDataTable(myCommand);
        }

        /// <summary>
        /// One row per server, built with correlated subqueries rather than GROUP BY. A server with
        /// no programs or connections gets 0 in the count columns and NULL (DBNull) in the list
        /// columns, because GROUP_CONCAT over no rows yields NULL. Lists are also cut at MySQL's
        /// group_concat_max_len.
        /// </summary>
        public DataTable getAllServidoresView()
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText =
                "SELECT s.id_servidor AS `Id`, " +
                "s.nombre AS `Nombre`, " +
                "s.host_name AS `Hostname`, " +
                "s.ip AS `IP/Host`, " +
                "s.puerto AS `Puerto`, " +
                "s.usuario AS `Usuario`, " +
                "(SELECT COUNT(*) FROM programas p WHERE p.id_servidor_ejecucion = s.id_servidor) AS `# Prog.`, " +
                "(SELECT GROUP_CONCAT(p.nombre ORDER BY p.nombre SEPARATOR ', ') FROM programas p WHERE p.id_servidor_ejecucion = s.id_servidor) AS `Programas (ejecucion)`, " +
                "(SELECT COUNT(*) FROM conexiones c WHERE c.id_servidor_destino = s.id_servidor) AS `# Conex.`, " +
                "(SELECT GROUP_CONCAT(c.nombre ORDER BY c.nombre SEPARATOR ', ') FROM conexiones c WHERE c.id_servidor_destino = s.id_servidor) AS `Conexiones (destino)` " +
                "FROM servidores AS s " +
                "ORDER BY s.id_servidor";

            return ConexionDB.ExecuteDataTable(myCommand);
        }

        /// <summary>
        /// The Conector column is computed for each driver. For 'SQL Server' and 'PostgreSQL' it
        /// reads configuracion_app key conectores_nativos: a value of 1 gives '[Nativo]', and any
        /// other value or a missing key (COALESCE to 0) gives '[ODBC] (nativo disp.)'. Every other
        /// type gives '[ODBC]'. Because of the LEFT JOIN, drivers with no connections still appear,
        /// with count 0 and a NULL list.
        /// </summary>
        public DataTable getAllDriversView()
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText =
                "SELECT d.id_driver AS `Id`, " +
                "d.driver AS `Driver`, " +
                "dt.driver_tipo AS `Tipo`, " +
                "CASE WHEN dt.driver_tipo IN ('SQL Server','PostgreSQL') " +
                "     THEN IF(COALESCE((SELECT valor FROM configuracion_app WHERE clave='conectores_nativos' LIMIT 1),0)=1, '[Nativo]', '[ODBC] (nativo disp.)') " +
                "     ELSE '[ODBC]' END AS `Conector`, " +
                "COUNT(DISTINCT c.id_conexion) AS `# Conexiones`, " +
                "GROUP_CONCAT(DISTINCT c.nombre ORDER BY c.nombre SEPARATOR ', ') AS `Conexiones` " +
                "FROM drivers AS d " +
                "INNER JOIN drivers_tipos AS dt ON d.id_driver_tipo = dt.id_driver_tipo " +
                "LEFT JOIN conexiones AS c ON c.id_driver = d.id_driver " +
                "GROUP BY d.id_driver, d.driver, dt.driver_tipo " +
                "ORDER BY d.id_driver";

            return ConexionDB.ExecuteDataTable(myCommand);
        }

        /// <summary>
        /// Lists every field of one connection, by schema, table and field name. id_conexion is an
        /// int, so the concatenated WHERE value is just its digits. A connection id with no schemas
        /// returns an empty table that still has all the columns.
        /// </summary>
        public DataTable getAllCamposView(int id_conexion)
        {
            string colLongitud = "longitud";
            string colDecimales = "decimales";
            string colIsPk = "is_pk";
            string aSQL =
                "SELECT e.nombre AS `Esquema`, " +
                "t.nombre AS `Tabla`, " +
                "cm.nombre AS `Campo`, " +
                "cmt.campo_tipo AS `Tipo`, " +
                "cm." + colLongitud + " AS `Longitud`, " +
                "cm." + colDecimales + " AS `Decimales`, " +
                "IF(cm." + colIsPk + " = 1, 'true', 'false') AS `IsKey` " +
                "FROM esquemas AS e " +
                "INNER JOIN conexiones AS c ON e.id_conexion = c.id_conexion " +
                "INNER JOIN tablas AS t ON t.id_esquema = e.id_esquema " +
                "INNER JOIN campos AS cm ON cm.id_tabla = t.id_tabla " +
                "INNER JOIN campos_tipos AS cmt ON cmt.id_campo_tipo = cm.id_campo_tipo " +
                "WHERE c.id_conexion = " + id_conexion.ToString() + " " +
                "ORDER BY c.nombre, e.nombre, t.nombre, cm.nombre";

            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText = aSQL;

            // The SQL sends IsKey as the text 'true' or 'false'. The next steps swap it for a
            // typed bool column: add IsKey_, parse each row ('true' to true), drop the text column
            // and rename. The resulting IsKey therefore ends up as the last column, not in its
            // SELECT position.
            DataTable resultado = ConexionDB.ExecuteDataTable(myCommand);
            resultado.Columns.Add("IsKey_", typeof(bool));
            foreach (DataRow myRow in resultado.Rows)
            {
                myRow["IsKey_"] = bool.Parse(myRow["IsKey"].ToString());
            }
            resultado.Columns.Remove("IsKey");
            resultado.Columns["IsKey_"].ColumnName = "IsKey";
            return resultado;
        }

        // === Monitor de Ejecuciones (V2) — helpers ===

        public bool TieneColumnasMonitor()
        {
            // A negative _colsMonitor means the check hasn't run yet. After the first call it
            // holds 1 or 0 for the life of this object, so the schema is queried at most once. A
            // failed check also caches 0 and is not retried.
            if (_colsMonitor < 0)
            {
                try
                {
                    DbCommand myCommand = ConexionDB.CreateCommand();
                    myCommand.CommandText = "SELECT COUNT(*) FROM information_schema.columns "
                        + "WHERE table_schema = DATABASE() AND table_name = 'importaciones' AND column_name = 'fase'";
                    object res = ConexionDB.ExecuteScalar(myCommand);
                    // Becomes 1 only when importaciones has a column named fase in the current
                    // database (DATABASE()). A NULL or zero count becomes 0.
                    _colsMonitor = (res != null && res != DBNull.Value && Convert.ToInt32(res) > 0) ? 1 : 0;
                }
                catch
                {
                    _colsMonitor = 0;
                }
            }
            return _colsMonitor == 1;
        }

        /// <summary>
        /// Último id_importacion existente (baseline para la pestaña Manual).
        /// </summary>
        public long getMaxIdImportacion()
        {
            // IFNULL makes an empty table return 0. Errors also return 0, and a baseline of 0
            // makes the progress queries consider every importacion id above 0.
            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText = "SELECT IFNULL(MAX(id_importacion),0) FROM importaciones";
            try
            {
                object res = ConexionDB.ExecuteScalar(myCommand);
                return (res == null || res == DBNull.Value) ? 0 : Convert.ToInt64(res);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getMaxIdImportacion", ex);
                return 0;
            }
        }

        /// <summary>
        /// For each (programa, volcado) pair of the given programs, returns the latest manual
        /// import newer than the baseline. A null or empty list returns a DataTable with no columns
        /// and runs no query.
        /// </summary>
        public DataTable getProgresoEjecucion(List<int> idProgramas, long baseline)
        {
            if (idProgramas == null || idProgramas.Count == 0) return new DataTable();
            // The ids are ints, so the list is digits and commas only. For example, [3, 7] becomes
            // "3,7" and gives IN (3,7).
            string idList = string.Join(",", idProgramas);
            // Without the monitor columns, empty string literals are selected instead, so the
            // result has the same Fase and Motivo columns either way.
            bool colsOk = TieneColumnasMonitor();
            string selFase   = colsOk ? "IFNULL(i.fase,'')"          : "''";
            string selMotivo = colsOk ? "IFNULL(i.mensaje_error,'')" : "''";
            string selOrigen  = "registros_origen";
            string selEscrito = "registros_escritos";

            // The subquery picks MAX(id_importacion) for the pair, above @base and with is_manual
            // = 1. With no match, the LEFT JOINs give Estado 'Pendiente' and 0 for id_estado_,
            // Devueltos, Procesados and segundos_. segundos_ runs from fh_inicio to fh_fin, or to
            // NOW() while fh_fin is NULL: a run started 90 s ago and still open shows 90.
            string aSQL =
                "SELECT p.nombre AS `Programa`, " +
                "CONCAT(v.esquema_destino,' -> ',v.tabla_destino) AS `Tabla`, " +
                "pv.id_volcado AS `id_volcado`, " +
                "IFNULL(e.estado,'Pendiente') AS `Estado`, " +
                "IFNULL(i.id_estado,0) AS `id_estado_`, " +
                selFase + " AS `Fase`, " +
                "IFNULL(i." + selOrigen + ",0) AS `Devueltos`, " +
                "IFNULL(i." + selEscrito + ",0) AS `Procesados`, " +
                "IFNULL(TIMESTAMPDIFF(SECOND, i.fh_inicio, IFNULL(i.fh_fin, NOW())), 0) AS `segundos_`, " +
                selMotivo + " AS `Motivo` " +
                "FROM programas_volcados pv " +
                "INNER JOIN volcados v ON v.id_volcado = pv.id_volcado " +
                "INNER JOIN programas p ON p.id_programa = pv.id_programa " +
                "LEFT JOIN importaciones i ON i.id_importacion = (" +
                    "SELECT MAX(i2.id_importacion) FROM importaciones i2    " +
                    "WHERE i2.id_volcado = pv.id_volcado AND i2.id_programa = pv.id_programa " +
                    "AND i2.id_importacion > @base AND i2.is_manual = 1" +
                ") " +
                "LEFT JOIN estados e ON e.id_estado = i.id_estado " +
                "WHERE pv.id_programa IN (" + idList + ") " +
                "ORDER BY pv.id_programa, v.orden, pv.id_volcado";

            DbCommand cmd = ConexionDB.CreateCommand();
            cmd.CommandText = aSQL;
            // The baseline is bound as an Int64 parameter rather than concatenated, to match the
            // long id range.
            DbParameter pb = cmd.CreateParameter();
            pb.ParameterName = "@base"; pb.DbType = DbType.Int64; pb.Value = baseline;
            cmd.Parameters.Add(pb);
            // On failure the caller gets a DataTable with no columns, not one with the usual
            // columns and zero rows.
            try
            {
                return ConexionDB.ExecuteDataTable(cmd);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getProgresoEjecucion", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Progreso por volcado manual (última importación posterior al baseline).
        /// </summary>
        public DataTable getProgresoVolcadoManual(int idVolcado, long baseline)
        {
            // Same columns as getProgresoEjecucion, but for a single volcado with Programa fixed
            // to '(manual)'. Its subquery filters neither on is_manual nor on programa, so any
            // import of this volcado above the baseline counts. It returns zero rows if the
            // volcado id doesn't exist.
            bool colsOk = TieneColumnasMonitor();
            string selFase   = colsOk ? "IFNULL(i.fase,'')"          : "''";
            string selMotivo = colsOk ? "IFNULL(i.mensaje_error,'')" : "''";

            string aSQL =
                "SELECT '(manual)' AS `Programa`, " +
                "CONCAT(v.esquema_destino,' -> ',v.tabla_destino) AS `Tabla`, " +
                "v.id_volcado AS `id_volcado`, " +
                "IFNULL(e.estado,'Pendiente') AS `Estado`, " +
                "IFNULL(i.id_estado,0) AS `id_estado_`, " +
                selFase + " AS `Fase`, " +
                "IFNULL(i.registros_origen,0) AS `Devueltos`, " +
                "IFNULL(i.registros_escritos,0) AS `Procesados`, " +
                "IFNULL(TIMESTAMPDIFF(SECOND, i.fh_inicio, IFNULL(i.fh_fin, NOW())), 0) AS `segundos_`, " +
                selMotivo + " AS `Motivo` " +
                "FROM volcados v " +
                "LEFT JOIN importaciones i ON i.id_importacion = (" +
                    "SELECT MAX(i2.id_importacion) FROM importaciones i2    " +
                    "WHERE i2.id_volcado = v.id_volcado AND i2.id_importacion > @base" +
                ") " +
                "LEFT JOIN estados e ON e.id_estado = i.id_estado " +
                "WHERE v.id_volcado = @idvol";

            DbCommand cmd = ConexionDB.CreateCommand();
            cmd.CommandText = aSQL;
            // addParameter is called on the ConexionDB type itself and takes the command by ref.
            // @base is added by hand below as Int64.
            ImportadorBD.Datos.ConexionDB.addParameter("@idvol", idVolcado, DbType.Int32, ref cmd);
            DbParameter pb = cmd.CreateParameter();
            pb.ParameterName = "@base"; pb.DbType = DbType.Int64; pb.Value = baseline;
            cmd.Parameters.Add(pb);
            try
            {
                return ConexionDB.ExecuteDataTable(cmd);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getProgresoVolcadoManual", ex);
                return new DataTable();
            }
        }

        public bool hayImportacionEnProceso()
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            // Only counts imports in state 2 with no fh_fin that started within the last 6 hours.
            // An open row older than that stops counting as running.
            myCommand.CommandText = "SELECT COUNT(*) FROM importaciones WHERE id_estado = 2 AND fh_fin IS NULL AND fh_inicio > NOW() - INTERVAL 6 HOUR";
            try
            {
                object res = ConexionDB.ExecuteScalar(myCommand);
                return (res != null && res != DBNull.Value && Convert.ToInt64(res) > 0);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("hayImportacionEnProceso", ex);
                // Any error counts as an import already running, so callers that block on true
                // stay blocked when the state is unknown.
                return true; // fallar cerrado
            }
        }

        /// <summary>
        /// true si el programa ya tiene alguna importación en proceso (id_estado=2 sin fh_fin).
        /// Cierre por programa: uno queda bloqueado solo si ESE programa tiene carga activa,
        /// no por una carga en otro.
        /// </summary>
        public bool hayImportacionEnProcesoPrograma(int id_programa)
        {
            // Same 6-hour window and state 2 rule as hayImportacionEnProceso, limited to one
            // program. Unlike the global check, an error here returns false.
            DbCommand myCommand = ConexionDB.CreateCommand();
            myCommand.CommandText = "SELECT COUNT(*) FROM importaciones WHERE id_programa = @p AND id_estado = 2 AND fh_fin IS NULL AND fh_inicio > NOW() - INTERVAL 6 HOUR";
            DbParameter p = myCommand.CreateParameter();
            p.ParameterName = "@p"; p.DbType = DbType.Int32; p.Value = id_programa;
            myCommand.Parameters.Add(p);
            try
            {
                object res = ConexionDB.ExecuteScalar(myCommand);
                return (res != null && res != DBNull.Value && Convert.ToInt64(res) > 0);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("hayImportacionEnProcesoPrograma", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns valorDefault when the key is missing, the value is NULL, the text isn't an
        /// integer (for example "1.5" or "abc"), or any exception occurs. A stored "30" returns 30.
        /// </summary>
        public int getConfigAppInt(string clave, int valorDefault)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                myCommand.CommandText = "SELECT valor FROM configuracion_app WHERE clave = @c LIMIT 1";
                ImportadorBD.Datos.ConexionDB.addParameter("@c", clave, DbType.String, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                if (r != null && r != DBNull.Value && int.TryParse(r.ToString(), out int v)) return v;
            }
            catch { }
            return valorDefault;
        }

        // ------------------------------------------------------------------
        // Programas_Ejecuciones (lote) + id_programa_ejecucion
        // ------------------------------------------------------------------

        /// <summary>
        /// Abre un lote de ejecución de programa. Devuelve su id, o 0 si falla
        /// (el volcado sigue por la ruta clásica sin lote — compatibilidad total).
        /// </summary>
        public long crearProgramaEjecucion(int id_programa, string host, bool esManual)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // The INSERT and SELECT run as one command. The INSERT produces no result set, so
                // ExecuteScalar reads the SELECT's value. LAST_INSERT_ID is kept per connection,
                // so it returns this row's new id. A null host is stored as an empty string, and
                // esManual as 1 or 0.
                myCommand.CommandText = "INSERT INTO programas_ejecuciones (id_programa, host_name, fh_inicio, estado, es_manual) "
                    + "VALUES (@p, @h, NOW(), 'EN_PROCESO', @m); SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";
                ImportadorBD.Datos.ConexionDB.addParameter("@p", id_programa, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@h", host ?? string.Empty, DbType.String, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@m", esManual ? 1 : 0, DbType.Int32, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                // 0 marks failure, and cerrarProgramaEjecucion and setImportacionEjecucion reject
                // it without querying.
                return (r == null || r == DBNull.Value) ? 0 : Convert.ToInt64(r);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("crearProgramaEjecucion", ex);
                return 0;
            }
        }

        /// <summary>Cierra un lote con sus contadores agregados.</summary>
        public bool cerrarProgramaEjecucion(long id_ejecucion, string estado, int nVolcados, int nOk, int nError, int? procedimientoOk)
        {
            // Ids of 0 or less, such as the 0 from a failed crearProgramaEjecucion, return false
            // and run no query. True only means the UPDATE ran, not that a row with that id
            // existed.
            if (id_ejecucion <= 0) return false;
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                myCommand.CommandText = "UPDATE programas_ejecuciones SET fh_fin=NOW(), estado=@e, n_volcados=@nv, n_ok=@nok, n_error=@nerr, procedimiento_ok=@po WHERE id_programa_ejecucion=@id";
                ImportadorBD.Datos.ConexionDB.addParameter("@e", estado ?? "", DbType.String, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@nv", nVolcados, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@nok", nOk, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@nerr", nError, DbType.Int32, ref myCommand);
                // A null procedimientoOk is stored as SQL NULL; any value is stored as given.
                if (procedimientoOk.HasValue)
                    ImportadorBD.Datos.ConexionDB.addParameter("@po", procedimientoOk.Value, DbType.Int32, ref myCommand);
                else
                    ImportadorBD.Datos.ConexionDB.addParameter("@po", DBNull.Value, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_ejecucion, DbType.Int64, ref myCommand);
                ConexionDB.ExecuteNonQuery(myCommand, false);
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error("cerrarProgramaEjecucion", ex);
                return false;
            }
        }

        /// <summary>Enlaza una importación con el lote de su ejecución de programa.</summary>
        public bool setImportacionEjecucion(long id_importacion, long id_ejecucion)
        {
            // Same guard as cerrarProgramaEjecucion: with no batch id the import is left unlinked
            // and false is returned.
            if (id_ejecucion <= 0) return false;
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                myCommand.CommandText = "UPDATE importaciones SET id_programa_ejecucion=@e WHERE id_importacion=@i";
                ImportadorBD.Datos.ConexionDB.addParameter("@e", id_ejecucion, DbType.Int64, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@i", id_importacion, DbType.Int64, ref myCommand);
                ConexionDB.ExecuteNonQuery(myCommand, false);
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error("setImportacionEjecucion", ex);
                return false;
            }
        }

        /// <summary>Indicador modelo_bak de una conexión.</summary>
        public bool getModeloBak(int id_conexion)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                myCommand.CommandText = "SELECT modelo_bak FROM conexiones WHERE id_conexion = @id LIMIT 1";
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                // Any nonzero value is true. A missing connection row, NULL or an error all give
                // false, so false doesn't prove the flag was read.
                return r != null && r != DBNull.Value && Convert.ToInt32(r) != 0;
            }
            catch { return false; }
        }

        /// <summary>Guarda el indicador modelo_bak de una conexión.</summary>
        public bool setModeloBak(int id_conexion, bool valor)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                myCommand.CommandText = "UPDATE conexiones SET modelo_bak = @v WHERE id_conexion = @id";
                // The bool is written as 1 or 0, which getModeloBak reads back as nonzero for
                // true.
                ImportadorBD.Datos.ConexionDB.addParameter("@v", valor ? 1 : 0, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref myCommand);
                ConexionDB.ExecuteNonQuery(myCommand, false);
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error("setModeloBak", ex);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Asistente de volcados + varios
        // ------------------------------------------------------------------

        /// <summary>esquema_destino más usado por una conexión (del histórico incremental).</summary>
        public string getEsquemaDestinoFrecuente(int id_conexion)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // Groups the connection's dumps by non-empty esquema_destino and takes the most
                // used one. Ties aren't ordered by anything else, so any tied schema may come
                // back. Returns "" when there are none or on error.
                myCommand.CommandText =
                    "SELECT v.esquema_destino FROM volcados v " +
                    "INNER JOIN tablas t ON t.id_tabla=v.id_tabla " +
                    "INNER JOIN esquemas e ON e.id_esquema=t.id_esquema " +
                    "WHERE e.id_conexion=@id AND v.esquema_destino IS NOT NULL AND v.esquema_destino<>'' " +
                    "GROUP BY v.esquema_destino ORDER BY COUNT(*) DESC LIMIT 1";
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                return (r == null || r == DBNull.Value) ? "" : r.ToString();
            }
            catch { return ""; }
        }

        /// <summary>¿La conexión usa mayoritariamente el patrón 'esquema_tabla' como destino?</summary>
        public bool getDestinoUsaPrefijo(int id_conexion)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // In C#, '\\_' reaches MySQL as \_, which is a literal underscore in LIKE. Each
                // row therefore matches when tabla_destino starts with esquema_destino plus "_",
                // and SUM of those 1/0 results counts matches. With no GROUP BY, exactly one row
                // comes back even with no dumps (n = 0 and con_prefijo NULL).
                myCommand.CommandText =
                    "SELECT SUM(v.tabla_destino LIKE CONCAT(v.esquema_destino,'\\_%')) AS con_prefijo, COUNT(*) AS n FROM volcados v " +
                    "INNER JOIN tablas t ON t.id_tabla=v.id_tabla " +
                    "INNER JOIN esquemas e ON e.id_esquema=t.id_esquema " +
                    "WHERE e.id_conexion=@id AND v.tabla_destino IS NOT NULL AND v.tabla_destino<>'' " +
                    "AND v.esquema_destino IS NOT NULL AND v.esquema_destino<>''";
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref myCommand);
                DataTable dt = ConexionDB.ExecuteDataTable(myCommand);
                if (dt.Rows.Count == 0 || dt.Rows[0]["n"] == DBNull.Value) return false;
                long n = Convert.ToInt64(dt.Rows[0]["n"]);
                long con = (dt.Rows[0]["con_prefijo"] == DBNull.Value) ? 0 : Convert.ToInt64(dt.Rows[0]["con_prefijo"]);
                // At least half must match: 3 of 6 gives 6 >= 6, which is true, while 2 of 5 gives
                // 4 >= 5, which is false. n = 0 always returns false.
                return n > 0 && (con * 2) >= n;
            }
            catch { return false; }
        }

        /// <summary>Campos PK de una tabla (concatenados, para sugerir incremental).</summary>
        public string getPksDeTabla(int id_tabla)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // PK field names are ordered by orden_pk, then id_campo, and joined with ", ",
                // giving for example "id_cliente, id_pedido". A table with no PK fields gives
                // NULL, which returns "".
                myCommand.CommandText = "SELECT GROUP_CONCAT(nombre ORDER BY orden_pk, id_campo SEPARATOR ', ') FROM campos WHERE id_tabla=@id AND is_pk=1";
                ImportadorBD.Datos.ConexionDB.addParameter("@id", id_tabla, DbType.Int32, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                return (r == null || r == DBNull.Value) ? "" : r.ToString();
            }
            catch { return ""; }
        }

        /// <summary>id_tabla por (id_esquema, nombre).</summary>
        public int getIdTablaPorNombre(int id_esquema, string nombre)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // Exact name match within the schema. 0 means no such table or an error.
                myCommand.CommandText = "SELECT id_tabla FROM tablas WHERE id_esquema=@e AND nombre=@n LIMIT 1";
                ImportadorBD.Datos.ConexionDB.addParameter("@e", id_esquema, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@n", nombre, DbType.String, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                return (r == null || r == DBNull.Value) ? 0 : Convert.ToInt32(r);
            }
            catch { return 0; }
        }

        /// <summary>
        /// PK real de la tabla origen de un volcado (campos.is_pk, campos.orden_pk).
        /// Devuelve columns: nombre, orden_pk.
        /// </summary>
        public DataTable getPkInfoTablaDeVolcado(int id_volcado)
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            // The query has no ORDER BY, so rows can come back in any order. orden_pk is returned
            // so callers can sort the key columns. Errors give a table with no columns.
            myCommand.CommandText =
                "SELECT c.nombre AS nombre, c.orden_pk AS orden_pk FROM volcados v " +
                "INNER JOIN campos c ON c.id_tabla=v.id_tabla " +
                "WHERE v.id_volcado=@id AND c.is_pk=1";
            ImportadorBD.Datos.ConexionDB.addParameter("@id", id_volcado, DbType.Int32, ref myCommand);
            try { return ConexionDB.ExecuteDataTable(myCommand); }
            catch (Exception ex) { DatosTrace.Error("getPkInfoTablaDeVolcado", ex); return new DataTable(); }
        }

        /// <summary>Esquema + tabla origen de un volcado (para resolver los PKs en el origen).
        /// Columns: esquema, esquema_sql (campo "Esquema de la base de datos", separado), tabla.</summary>
        public DataTable getOrigenVolcado(int id_volcado)
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            // A NULL esquema_sql comes back as '', so callers can test for an empty string instead
            // of DBNull. An unknown volcado gives zero rows.
            myCommand.CommandText = "SELECT e.nombre AS esquema, IFNULL(t.esquema_sql,'') AS esquema_sql, t.nombre AS tabla " +
                "FROM volcados v INNER JOIN tablas t ON t.id_tabla=v.id_tabla " +
                "INNER JOIN esquemas e ON e.id_esquema=t.id_esquema WHERE v.id_volcado=@id LIMIT 1";
            ImportadorBD.Datos.ConexionDB.addParameter("@id", id_volcado, DbType.Int32, ref myCommand);
            try { return ConexionDB.ExecuteDataTable(myCommand); }
            catch (Exception ex) { DatosTrace.Error("getOrigenVolcado", ex); return new DataTable(); }
        }

        /// <summary>
        /// Keys del DESTINO (MySQL) vía information_schema: índices únicos/primaria (PK primero).
        /// Columns: index_name, cols (coma, en orden), non_unique (0 = único), es_primary.
        /// </summary>
        public DataTable getKeysDestino(string esquema, string tabla)
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            // One row per index of the table: cols lists the columns by SEQ_IN_INDEX, and
            // MAX(NON_UNIQUE) is 0 only for a unique index. PRIMARY sorts first, then the rest by
            // name. Non-unique indexes are also returned, with non_unique = 1, so callers filter
            // on that column.
            myCommand.CommandText =
                "SELECT INDEX_NAME AS index_name, GROUP_CONCAT(COLUMN_NAME ORDER BY SEQ_IN_INDEX SEPARATOR ',') AS cols, " +
                "MAX(NON_UNIQUE) AS non_unique, IF(INDEX_NAME='PRIMARY',1,0) AS es_primary " +
                "FROM information_schema.STATISTICS WHERE TABLE_SCHEMA=@e AND TABLE_NAME=@t " +
                "GROUP BY INDEX_NAME ORDER BY es_primary DESC, INDEX_NAME";
            ImportadorBD.Datos.ConexionDB.addParameter("@e", esquema, DbType.String, ref myCommand);
            ImportadorBD.Datos.ConexionDB.addParameter("@t", tabla, DbType.String, ref myCommand);
            try { return ConexionDB.ExecuteDataTable(myCommand); }
            catch (Exception ex) { DatosTrace.Error("getKeysDestino", ex); return new DataTable(); }
        }

        /// <summary>Mapeo origen-&gt;destino de campos de un volcado (para resolver las keys por nombre de destino).</summary>
        public DataTable getMapeoCamposVolcado(int id_volcado)
        {
            DbCommand myCommand = ConexionDB.CreateCommand();
            // One row per mapped field: the source field name in origen and the destination column
            // name in destino. Fields of the source table that have no volcados_campos row don't
            // appear.
            myCommand.CommandText = "SELECT c.nombre AS origen, vc.nombre_campo_bd AS destino FROM volcados_campos vc " +
                "INNER JOIN campos c ON c.id_campo=vc.id_campo WHERE vc.id_volcado=@id";
            ImportadorBD.Datos.ConexionDB.addParameter("@id", id_volcado, DbType.Int32, ref myCommand);
            try { return ConexionDB.ExecuteDataTable(myCommand); }
            catch (Exception ex) { DatosTrace.Error("getMapeoCamposVolcado", ex); return new DataTable(); }
        }

        /// <summary>id_volcado de una id_tabla + destino (para auto-registro del incremental).</summary>
        public int getIdVolcadoPorTablaDestino(int id_tabla, string esquema_destino, string tabla_destino)
        {
            try
            {
                DbCommand myCommand = ConexionDB.CreateCommand();
                // If several dumps share the table and destination, the highest id_volcado wins. 0
                // means none was found or an error occurred.
                myCommand.CommandText = "SELECT id_volcado FROM volcados WHERE id_tabla=@t AND esquema_destino=@e AND tabla_destino=@d ORDER BY id_volcado DESC LIMIT 1";
                ImportadorBD.Datos.ConexionDB.addParameter("@t", id_tabla, DbType.Int32, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@e", esquema_destino, DbType.String, ref myCommand);
                ImportadorBD.Datos.ConexionDB.addParameter("@d", tabla_destino, DbType.String, ref myCommand);
                object r = ConexionDB.ExecuteScalar(myCommand);
                return (r == null || r == DBNull.Value) ? 0 : Convert.ToInt32(r);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Analiza el estrechamiento de columnas varchar/char del destino: MAX(CHAR_LENGTH) real por tabla
        /// destino (volcados) y columna varchar &gt;=100 con máx &lt;= ancho/2 → sugiere ancho.
        /// Columns: esquema, tabla, columna, declarado, max_real, sugerido, ahorro, nullable.
        /// Lee SOLO metadata + un MAX() por tabla (sin ALTER ni datos).
        /// </summary>
        public DataTable AnalizarAnchosDestino()
        {
            // The result columns are defined before any query, so callers get the same schema even
            // when the first query fails and no rows are added.
            DataTable res = new DataTable();
            res.Columns.Add("esquema", typeof(string)); res.Columns.Add("tabla", typeof(string));
            res.Columns.Add("columna", typeof(string)); res.Columns.Add("declarado", typeof(int));
            res.Columns.Add("max_real", typeof(int)); res.Columns.Add("sugerido", typeof(int));
            res.Columns.Add("ahorro", typeof(int)); res.Columns.Add("nullable", typeof(string));

            DataTable pares;
            try
            {
                DbCommand c1 = ConexionDB.CreateCommand();
                // Each distinct non-empty destination (schema, table) pair is analysed once,
                // however many dumps write to it.
                c1.CommandText = "SELECT DISTINCT esquema_destino esq, tabla_destino tab FROM volcados " +
                    "WHERE esquema_destino IS NOT NULL AND esquema_destino<>'' AND tabla_destino IS NOT NULL AND tabla_destino<>'' " +
                    "ORDER BY esquema_destino, tabla_destino";
                pares = ConexionDB.ExecuteDataTable(c1);
            }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return res; }

            // Each table is processed on its own: a failed column lookup or MAX query skips only
            // that table with continue.
            foreach (DataRow pr in pares.Rows)
            {
                string esq = pr["esq"].ToString(), tab = pr["tab"].ToString();
                DataTable cols;
                try
                {
                    DbCommand c2 = ConexionDB.CreateCommand();
                    // Candidates are varchar/char columns declared at 50 or more. The stricter
                    // 100-character rule is applied later, when rows are added.
                    c2.CommandText = "SELECT COLUMN_NAME nombre, CHARACTER_MAXIMUM_LENGTH len, IS_NULLABLE nul " +
                        "FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@e AND TABLE_NAME=@t " +
                        "AND DATA_TYPE IN ('varchar','char') AND CHARACTER_MAXIMUM_LENGTH>=50 ORDER BY ORDINAL_POSITION";
                    ImportadorBD.Datos.ConexionDB.addParameter("@e", esq, DbType.String, ref c2);
                    ImportadorBD.Datos.ConexionDB.addParameter("@t", tab, DbType.String, ref c2);
                    cols = ConexionDB.ExecuteDataTable(c2);
                }
                catch { continue; }
                if (cols.Rows.Count == 0) continue;

                // Construye un SELECT MAX(...) para todas las columnas candidatas de la tabla
                StringBuilder sb = new StringBuilder("SELECT ");
                for (int i = 0; i < cols.Rows.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // Backticks are removed from the names before they are quoted. Column i of the
                    // resulting single-row SELECT lines up with row i of cols, and the loop below
                    // relies on that.
                    sb.Append("MAX(CHAR_LENGTH(`").Append(cols.Rows[i]["nombre"].ToString().Replace("`", "")).Append("`))");
                }
                sb.Append(" FROM `").Append(esq.Replace("`", "")).Append("`.`").Append(tab.Replace("`", "")).Append("`");
                DataTable maxT;
                try
                {
                    DbCommand c3 = ConexionDB.CreateCommand();
                    c3.CommandText = sb.ToString();
                    // The MAX query scans the whole table, so it gets a longer timeout (300 s)
                    // than the other commands in this class.
                    c3.CommandTimeout = 300;
                    maxT = ConexionDB.ExecuteDataTable(c3);
                }
                catch { continue; }
                if (maxT.Rows.Count == 0) continue;

                for (int i = 0; i < cols.Rows.Count; i++)
                {
                    int len = Convert.ToInt32(cols.Rows[i]["len"]);
                    // A NULL max, from an empty table or all-NULL values, counts as 0.
                    int max = (maxT.Rows[0][i] == DBNull.Value) ? 0 : Convert.ToInt32(maxT.Rows[0][i]);
                    // The suggestion is max * 1.5 + 1, rounded up to a multiple of 10, and never
                    // below 30. For max = 40: 61, then ceil(6.1) = 7, giving 70. For max = 0:
                    // ceil(0.1) = 1 gives 10, which is raised to 30.
                    int sug = (int)Math.Max(30, Math.Ceiling((max * 1.5 + 1) / 10.0) * 10);
                    // A column qualifies when it is declared 100 or more, its data fills at most
                    // half of it, and the saving is at least 40. For len 255 and max 40: 40 <= 127
                    // and 255 - 70 = 185, so it is added with ahorro 185. For len 100 and max 45:
                    // the suggestion is 70, the saving is 30, so it is skipped.
                    if (len >= 100 && max <= len / 2 && (len - sug) >= 40)
                        res.Rows.Add(new object[] { esq, tab, cols.Rows[i]["nombre"].ToString(), len, max, sug, len - sug, cols.Rows[i]["nul"].ToString() });
                }
            }
            return res;
        }

        /// <summary>Estrecha (varchar(N)) una columna del destino si nuevoAncho &gt;= max real. Devuelve "" ok, si no el motivo.</summary>
        public string EstrecharColumna(string esquema, string tabla, string columna, int nuevoAncho, bool notNull)
        {
            try
            {
                DbCommand c1 = ConexionDB.CreateCommand();
                // Reads the longest current value first, so the ALTER never runs with a width
                // below existing data. A NULL result, from an empty table or all NULLs, counts as
                // 0, so any width passes.
                c1.CommandText = "SELECT MAX(CHAR_LENGTH(`" + columna.Replace("`", "") + "`)) FROM `" + esquema.Replace("`", "") + "`.`" + tabla.Replace("`", "") + "`";
                c1.CommandTimeout = 300;
                object r = ConexionDB.ExecuteScalar(c1);
                int max = (r == null || r == DBNull.Value) ? 0 : Convert.ToInt32(r);
                // This refusal comes back as a message starting with "ABORTADO", not as an
                // exception. Callers tell success apart only by the empty string.
                if (nuevoAncho < max)
                    return "ABORTADO " + esquema + "." + tabla + "." + columna + ": nuevo(" + nuevoAncho + ") < max real(" + max + ")";
                DbCommand c2 = ConexionDB.CreateCommand();
                // MODIFY redefines the whole column as VARCHAR(nuevoAncho), NULL or NOT NULL. A
                // char column becomes varchar, and attributes not restated here, such as DEFAULT
                // or COMMENT, are not kept by MySQL.
                c2.CommandText = "ALTER TABLE `" + esquema.Replace("`", "") + "`.`" + tabla.Replace("`", "") + "` MODIFY `" + columna.Replace("`", "") + "` VARCHAR(" + nuevoAncho + ")" + (notNull ? " NOT NULL" : " NULL");
                // The ALTER may rebuild the table, so it gets the longest timeout here (600 s).
                // Errors return "esquema.tabla.columna: message".
                c2.CommandTimeout = 600;
                ConexionDB.ExecuteNonQuery(c2, false);
                return "";
            }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return esquema + "." + tabla + "." + columna + ": " + ex.Message; }
        }
    }
}
