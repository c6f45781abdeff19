using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {
        /// <summary>
        /// Ejecuta tal cual la consulta que le pasan (SELECT o DELETE de una importación) y
        /// devuelve sus filas; un DELETE devuelve una tabla vacía.
        /// </summary>
        public DataTable SelectDeleteEnImportacion(string query)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = query;
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("SelectDeleteEnImportacion", ex);
                return new DataTable();
            }
        }

        /// <summary>Filas de murano.carga_analitica_sage de un ejercicio y periodo, por orden de id.</summary>
        public DataTable selectEjercicioPeriodoAnalitica(int Ejercicio, int NumeroPeriodo)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT * FROM murano.carga_analitica_sage WHERE Ejercicio=@ej AND NumeroPeriodo=@per ORDER BY id";
            ConexionDB.addParameter("@ej", Ejercicio, DbType.Int32, ref c);
            ConexionDB.addParameter("@per", NumeroPeriodo, DbType.Int32, ref c);
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("selectEjercicioPeriodoAnalitica", ex);
                return new DataTable();
            }
        }

        /// <summary>id_conexion dueña del volcado (volcados → tablas → esquemas); 0 si no hay.</summary>
        public ushort generar_id_conexion(short id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT e.id_conexion FROM volcados v " +
                "INNER JOIN tablas t ON t.id_tabla = v.id_tabla " +
                "INNER JOIN esquemas e ON e.id_esquema = t.id_esquema " +
                "WHERE v.id_volcado = @id_volcado";
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.Int16, ref c);
            try
            {
                object r = ConexionDB.ExecuteScalar(c);
                return (r == null || r == DBNull.Value) ? (ushort)0 : Convert.ToUInt16(r);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("generar_id_conexion", ex);
                return 0;
            }
        }

        // ------------------------------------------------------------------
        // Asuntos analíticos (intranet.asuntos) y movimientos a granel
        // ------------------------------------------------------------------

        /// <summary>
        /// Asuntos con su equivalente analítico y el de existencias AR. $soloSinEquiv deja los que
        /// no tienen equivalente; $filtro busca (LIKE) en el código.
        /// </summary>
        public DataTable getAsuntosEquivalencia(bool soloSinEquiv, string filtro)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT a.id_asunto, a.asunto, a.id_asunto_analitico_equiv, aeq.asunto AS asunto_equiv, " +
                "a.id_asunto_analitico_existencias_AR, aar.asunto AS asunto_equiv_AR " +
                "FROM intranet.asuntos a " +
                "LEFT JOIN intranet.asuntos aeq ON aeq.id_asunto = a.id_asunto_analitico_equiv " +
                "LEFT JOIN intranet.asuntos aar ON aar.id_asunto = a.id_asunto_analitico_existencias_AR " +
                "WHERE 1=1" +
                (soloSinEquiv ? " AND a.id_asunto_analitico_equiv IS NULL" : "") +
                (string.IsNullOrEmpty(filtro) ? "" : " AND a.asunto LIKE @filtro") +
                " ORDER BY a.asunto";
            if (!string.IsNullOrEmpty(filtro)) ConexionDB.addParameter("@filtro", "%" + filtro + "%", DbType.String, ref c);
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getAsuntosEquivalencia", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Asuntos elegibles como equivalente: los que no se redirigen a otro (la equivalencia se
        /// resuelve a un solo nivel). $soloGenerales deja los generales (códigos GE…); $filtro busca
        /// (LIKE) en el código.
        /// </summary>
        public DataTable getAsuntosAnaliticosCandidatos(bool soloGenerales, string filtro)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT a.id_asunto, a.asunto FROM intranet.asuntos a " +
                "WHERE a.id_asunto_analitico_equiv IS NULL" +
                (soloGenerales ? " AND a.asunto LIKE 'GE%'" : "") +
                (string.IsNullOrEmpty(filtro) ? "" : " AND a.asunto LIKE @filtro") +
                " ORDER BY a.asunto";
            if (!string.IsNullOrEmpty(filtro)) ConexionDB.addParameter("@filtro", "%" + filtro + "%", DbType.String, ref c);
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getAsuntosAnaliticosCandidatos", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Pone el equivalente analítico de un asunto (y el de existencias AR si $tambienAR); un
        /// $idEquiv de 0 lo quita. Devuelve filas cambiadas, o -1 si falla.
        /// </summary>
        public int setAsuntoAnaliticoEquiv(int idAsunto, int idEquiv, bool tambienAR)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "UPDATE intranet.asuntos SET id_asunto_analitico_equiv = @equiv" +
                (tambienAR ? ", id_asunto_analitico_existencias_AR = @equiv" : "") +
                " WHERE id_asunto = @id";
            ConexionDB.addParameter("@equiv", idEquiv > 0 ? (object)idEquiv : DBNull.Value, DbType.Int32, ref c);
            ConexionDB.addParameter("@id", idAsunto, DbType.Int32, ref c);
            try
            {
                return ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("setAsuntoAnaliticoEquiv", ex);
                return -1;
            }
        }

        /// <summary>id_asunto de un código de asunto; 0 si no existe.</summary>
        public int getIdAsunto(string asunto)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT id_asunto FROM intranet.asuntos WHERE asunto = @asunto LIMIT 1";
            ConexionDB.addParameter("@asunto", asunto ?? "", DbType.String, ref c);
            try
            {
                object r = ConexionDB.ExecuteScalar(c);
                return (r == null || r == DBNull.Value) ? 0 : Convert.ToInt32(r);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getIdAsunto", ex);
                return 0;
            }
        }

        // Movimientos a granel de un lado (cargo | abono) con su asunto y su equivalente analítico;
        // con $mesesAtras > 0, desde el día 1 del mes actual menos ($mesesAtras - 1) meses (la
        // ventana de casarUidsAnalitica), sobre fh_mov.
        private static string MovimientosGranelLado(string lado, int mesesAtras)
        {
            return "FROM intranet.movimientos_granel m " +
                "INNER JOIN intranet.subasuntos su ON su.id_subasunto = m.id_subasunto_" + lado + " " +
                "LEFT JOIN intranet.asuntos a ON a.id_asunto = su.id_asunto " +
                "LEFT JOIN intranet.asuntos aeq ON aeq.id_asunto = a.id_asunto_analitico_equiv " +
                "WHERE 1=1" +
                (mesesAtras > 0 ? " AND m.fh_mov >= DATE_SUB(CAST(DATE_FORMAT(NOW(),'%Y-%m-01') AS DATE), INTERVAL @meses MONTH)" : "");
        }

        /// <summary>
        /// Uso de cada asunto en los movimientos a granel de la ventana ($mesesAtras 0 = todo): por
        /// asunto y rol (cargo/abono), su analítico, nº de movimientos e importe analítico.
        /// </summary>
        public DataTable getUsoAnaliticoGranel(int mesesAtras)
        {
            List<string> sqls = new List<string>();
            foreach (string lado in new string[] { "cargo", "abono" })
            {
                sqls.Add("SELECT a.asunto, COALESCE(aeq.asunto, a.asunto) AS analitico, '" + lado + "' AS rol, " +
                    "COUNT(*) AS movimientos, SUM(IFNULL(m.importe_analitico_" + lado + ", 0)) AS importe " +
                    MovimientosGranelLado(lado, mesesAtras) + " GROUP BY a.id_asunto");
            }
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = string.Join(" UNION ALL ", sqls) + " ORDER BY asunto, rol";
            if (mesesAtras > 0) ConexionDB.addParameter("@meses", mesesAtras - 1, DbType.Int32, ref c);
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getUsoAnaliticoGranel", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Códigos de proyecto distintos (COALESCE(aeq.asunto, a.asunto), ambos lados) que necesita
        /// el plan EAR de los movimientos a granel de la ventana ($mesesAtras 0 = todo).
        /// </summary>
        public DataTable getAnaliticosRequeridosGranel(int mesesAtras)
        {
            List<string> sqls = new List<string>();
            foreach (string lado in new string[] { "cargo", "abono" })
            {
                // Los mismos movimientos que toma generarConsultasAnalitica_EAR.
                sqls.Add("SELECT SUBSTRING(COALESCE(aeq.asunto, a.asunto), 1, 10) AS proyecto " +
                    MovimientosGranelLado(lado, mesesAtras) +
                    " AND m.id_albaran_analitico IS NOT NULL AND m.id_subasunto_cargo IS NOT NULL AND m.id_subasunto_abono IS NOT NULL");
            }
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = string.Join(" UNION ", sqls) + " ORDER BY proyecto";
            if (mesesAtras > 0) ConexionDB.addParameter("@meses", mesesAtras - 1, DbType.Int32, ref c);
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getAnaliticosRequeridosGranel", ex);
                return new DataTable();
            }
        }

        /// <summary>Totales de los movimientos a granel por tipo de producto: nº e importes de cargo y abono.</summary>
        public DataTable getTotalesTipoProductoGranel()
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT m.id_tipo_producto, COUNT(*) AS movimientos, " +
                "SUM(IFNULL(m.importe_analitico_cargo, 0)) AS importe_cargo, SUM(IFNULL(m.importe_analitico_abono, 0)) AS importe_abono " +
                "FROM intranet.movimientos_granel m GROUP BY m.id_tipo_producto ORDER BY m.id_tipo_producto";
            try
            {
                return ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error("getTotalesTipoProductoGranel", ex);
                return new DataTable();
            }
        }

        /// <summary>
        /// Genera la tabla con las consultas analíticas EAR (salidas a granel) del mes anterior.
        /// </summary>
        public DataTable generarConsultasAnalitica_EAR(int incremental, string cadenaConexion)
        {
            return generarConsultasAnalitica_EAR(incremental, cadenaConexion, 0, 0);
        }

        /// <summary>
        /// Gemela EAR de generarConsultasAnalitica: un asiento por albarán analítico y pareja de
        /// proyectos de los movimientos a granel del mes, con el apunte del proyecto de cargo
        /// (comentario "Alm. Alb_granel_o …") y su contrapartida en el proyecto de abono
        /// (asunto_orig_analitico, comentario "Alm. Alb_granel_c …"), los scripts de inserción en
        /// AnaMovimientos y el número de asiento a partir de $incremental. Mismo periodo y misma
        /// conexión aparte que la gemela.
        /// </summary>
        public DataTable generarConsultasAnalitica_EAR(int incremental, string cadenaConexion,
            int ejercicioParam, int mesParam)
        {
            // Mismo periodo que generarConsultasAnalitica: mes manual si el año es positivo y el
            // mes va de 1 a 12; si no, el mes anterior a hoy. Ambos extremos incluidos.
            bool filtroManual = ejercicioParam > 0 && mesParam >= 1 && mesParam <= 12;
            string fechaBase = filtroManual ? "@fechaBase" : "DATE_SUB(NOW(), INTERVAL 1 MONTH)";
            string filtroEjercicio = filtroManual ? "@ejercicio" : "IF(MONTH(Now())=1,YEAR(NOW())-1,YEAR(NOW()))";
            string fechaDesde = filtroManual
                ? "CAST(" + fechaBase + " AS DATE)"
                : "CAST(SUBDATE(DATE_SUB(NOW(), INTERVAL 1 MONTH), DAYOFMONTH(DATE_SUB(NOW(), INTERVAL 1 MONTH)) - 1) AS DATE)";
            string fechaHasta = "(CAST(LAST_DAY(" + fechaBase + ") AS DATE) + INTERVAL 1 DAY - INTERVAL 1 MICROSECOND)";

            string insert = "INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) VALUES ('1001', '\",x.Ejercicio,\"', '\",@incremental_sage,\"', '60200000', '\",";
            string albaran = "SUBSTRING(alb.cod_albaran_analitico, INSTR(alb.cod_albaran_analitico, '-') + 1)";
            string proyecto = "SUBSTRING(COALESCE(aeq.asunto, a.asunto), 1, 10)";
            string proyectoOrig = "SUBSTRING(COALESCE(aeqo.asunto, ao.asunto), 1, 10)";

            // La variable de sesión numera los asientos: con incremental 500 la primera fila es 501.
            string consulta = "SET @incremental_sage := @incremental; " +
                "SELECT w.*, CONCAT(sq_asiento_salida_granel, sq_contrapartida_salida_granel) AS sq_final " +
                "FROM(" +
                "SELECT x.*, " +
                "@incremental_sage := (@incremental_sage + 1) AS asiento_perdido, " +
                "IF(x.importe_salida_granel <> 0, CONCAT(\"" + insert + "x.CodigoProyecto,\"', '\",x.importe_salida_granel,\"', '\",x.comentario_salida_granel,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '\",x.IdDelegacion,\"', '\",x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_asiento_salida_granel, " +
                "IF(x.importe_contrapartida_salida_granel <> 0, CONCAT(\"" + insert + "x.asunto_orig_analitico,\"', '\",x.importe_contrapartida_salida_granel,\"', '\",x.comentario_contrapartida_salida_granel,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '1', '\",x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_contrapartida_salida_granel " +
                "FROM( " +
                "SELECT 1001 AS CodigoEmpresa, " +
                filtroEjercicio + " AS Ejercicio, " +
                "60200000 AS AnaCodigoCuenta, " +
                proyecto + " AS CodigoProyecto, " +
                proyectoOrig + " AS asunto_orig_analitico, " +
                "CAST(SUM(IFNULL(m.importe_analitico_cargo, 0)) AS DECIMAL(33,2)) AS ImporteAsiento, " +
                "CAST(SUM(IFNULL(m.importe_analitico_cargo, 0)) AS DECIMAL(33,2)) AS importe_salida_granel, " +
                "SUBSTRING(CONCAT('Alm. Alb_granel_o ', " + albaran + ", '*', " + proyectoOrig + "), 1, 40) AS comentario_salida_granel, " +
                "CAST(SUM(IFNULL(m.importe_analitico_abono, 0)) * -1 AS DECIMAL(33,2)) AS ImporteContrapartida, " +
                "CAST(SUM(IFNULL(m.importe_analitico_abono, 0)) * -1 AS DECIMAL(33,2)) AS importe_contrapartida_salida_granel, " +
                "SUBSTRING(CONCAT('Alm. Alb_granel_c ', " + albaran + ", '*', " + proyecto + "), 1, 40) AS comentario_contrapartida_salida_granel, " +
                "DATE_FORMAT(alb.f_albaran, '%Y-%m-%d') AS FechaAsiento, " +
                "IFNULL(dlg.cod_delegacion_compras, '') AS IdDelegacion, " +
                "MONTH(alb.f_albaran) AS NumeroPeriodo, DATE_FORMAT(NOW(), '%Y-%m-%d') AS FechaGrabacion, " +
                "'CO' AS TipoEntrada, -1 AS StatusAcumulado, -1 AS StatusGenerado, 0 AS FactorCambio " +
                "FROM intranet.movimientos_granel AS m " +
                "INNER JOIN intranet.subasuntos AS su ON su.id_subasunto = m.id_subasunto_cargo " +
                "LEFT JOIN intranet.asuntos AS a ON a.id_asunto = su.id_asunto " +
                "LEFT JOIN intranet.asuntos AS aeq ON aeq.id_asunto = a.id_asunto_analitico_equiv " +
                "INNER JOIN intranet.subasuntos AS suo ON suo.id_subasunto = m.id_subasunto_abono " +
                "LEFT JOIN intranet.asuntos AS ao ON ao.id_asunto = suo.id_asunto " +
                "LEFT JOIN intranet.asuntos AS aeqo ON aeqo.id_asunto = ao.id_asunto_analitico_equiv " +
                "LEFT JOIN intranet.delegaciones AS dlg ON dlg.id_delegacion = a.id_delegacion_libro_asuntos " +
                "LEFT JOIN intranet.albaranes_analiticos AS alb ON alb.id_albaran_analitico = m.id_albaran_analitico " +
                "WHERE m.id_albaran_analitico IS NOT NULL " +
                "AND m.fh_mov >= " + fechaDesde + " " +
                "AND m.fh_mov <= " + fechaHasta + " " +
                "GROUP BY m.id_albaran_analitico, CodigoProyecto, asunto_orig_analitico HAVING ImporteAsiento <> 0" +
                ") AS x) AS w";

            DataTable resultados = new DataTable();
            // Conexión aparte con variables de usuario, como la gemela, por @incremental_sage.
            string cadenaAnalitica = cadenaConexion + ";Allow User Variables = True";
            // Como en la gemela, un error llega al llamador.
            using (MySqlConnection conexion = new MySqlConnection(cadenaAnalitica))
            {
                conexion.Open();
                DbCommand cmd = new MySqlCommand(consulta, conexion);
                ConexionDB.addParameter("@incremental", incremental, DbType.Int32, ref cmd);
                if (filtroManual)
                {
                    ConexionDB.addParameter("@fechaBase", new DateTime(ejercicioParam, mesParam, 1), DbType.Date, ref cmd);
                    ConexionDB.addParameter("@ejercicio", ejercicioParam, DbType.Int32, ref cmd);
                }
                new MySqlDataAdapter((MySqlCommand)cmd).Fill(resultados);
            }
            return resultados;
        }
    }
}
