using MySqlConnector;
using Npgsql;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {

        public DataTable generarConsultasAnalitica(int incremental, string cadenaConexion,
            int ejercicioParam, int mesParam)
        {
            // Manual mode needs both a positive year and a month from 1 to 12. Any other pair,
            // such as (2024, 0) or (0, 5), falls back to the month before the current date.
            bool filtroManual = ejercicioParam > 0 && mesParam >= 1 && mesParam <= 12;
            // With 2024 and 3 the base date is '2024-03-01', so the range runs from 2024-03-01 up
            // to the end of LAST_DAY, which is 2024-03-31 23:59:59.999999.
            string fechaBase = filtroManual
                ? "'" + ejercicioParam.ToString() + "-" + mesParam.ToString("00") + "-01'"
                : "DATE_SUB(NOW(), INTERVAL 1 MONTH)";

            // In automatic mode the year follows the previous month. Run in January 2025, the data
            // is from December 2024, so Ejercicio is 2024; run in May 2025, it is 2025. The
            // expression is inlined into the SQL, so the server clock decides, not the client's.
            string filtroEjercicio = filtroManual
                ? ejercicioParam.ToString()
                : "IF(MONTH(Now())=1,YEAR(NOW())-1,YEAR(NOW()))";

            // The automatic start is the first day of the previous month. If NOW() is 2024-05-17,
            // one month back is 2024-04-17, its DAYOFMONTH is 17, and subtracting 16 days gives
            // 2024-04-01. fechaHasta then ends at 2024-04-30 23:59:59.999999.
            string fechaDesde = filtroManual
                ? "CAST(" + fechaBase + " AS DATE)"
                : "CAST(SUBDATE(DATE_SUB(NOW(), INTERVAL 1 MONTH), DAYOFMONTH(DATE_SUB(NOW(), INTERVAL 1 MONTH)) - 1) AS DATE)";

            // Every source in the union is filtered with >= fechaDesde and <= fechaHasta, so both
            // ends of the range are inclusive; fechaHasta is the last instant of the last day.
            string fechaHasta = "(CAST(LAST_DAY(" + fechaBase + ") AS DATE) + INTERVAL 1 DAY - INTERVAL 1 MICROSECOND)";


            // Read inside out, s unions six date-filtered sources: historico_estados charges,
            // historico_estados credits (negated, with the state taken from the same product's
            // history row numbered one lower), movimientos_granel charges and negated credits, and
            // two revision_cajas_cabecera amounts with fixed states 5 and 4, kept only when
            // positive. t groups them by delivery note, preferring the equivalent asunto as
            // project. Per note, perdido sums rows in state group 'Perdido/Robado' or with type id
            // 2, irreparable sums rows in another group or with type id 7, and each contrapartida
            // negates its sum. The outer levels cut the project to 10 characters, swap decimal
            // commas for dots, number the rows and build the INSERTs.
            string consulta = "SET @incremental_sage := " + incremental.ToString() + "; " +
                "SELECT w.*, CONCAT(sq_asiento_perdido, sq_contrapartida_perdido, sq_asiento_averiado, sq_contrapartida_averiado) AS sq_final " +
                "FROM(" +
                "SELECT x.*, " +
                "@incremental_sage := (@incremental_sage + 1) AS asiento_perdido, " +
                "IF(x.importe_analitico_perdido_asiento <> 0, CONCAT(\"INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) VALUES ('1001', '\",x.Ejercicio,\"', '\",@incremental_sage,\"', '60200000', '\",x.CodigoProyecto,\"', '\",x.importe_analitico_perdido_asiento,\"', '\",x.comentario_perdido_asiento,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '\",x.IdDelegacion,\"', '\",x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_asiento_perdido, " +
                "IF(x.importe_analitico_perdido_contrapartida <> 0, CONCAT(\"INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) VALUES ('1001', '\",x.Ejercicio,\"', '\",@incremental_sage,\"', '60200000', 'GE7/PERD', '\",x.importe_analitico_perdido_contrapartida,\"', '\",x.comentario_perdido_contrapartida,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '1', '\", x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_contrapartida_perdido, " +
                "IF(x.importe_analitico_irreparable_asiento <> 0, CONCAT(\"INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) VALUES ('1001', '\",x.Ejercicio,\"', '\",@incremental_sage,\"', '60200000', '\",x.CodigoProyecto,\"', '\",x.importe_analitico_irreparable_asiento,\"', '\",x.comentario_irreparable_asiento,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '\",x.IdDelegacion,\"', '\", x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_asiento_averiado, " +
                "IF(x.importe_analitico_irreparable_contrapartida <> 0, CONCAT(\"INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) VALUES ('1001', '\",x.Ejercicio,\"', '\",@incremental_sage,\"', '60200000', 'GE7/AV', '\",x.importe_analitico_irreparable_contrapartida,\"', '\",x.comentario_irreparable_contrapartida,\"', CONVERT(Datetime, '\",x.FechaAsiento,\"', 120), '1', '\", x.NumeroPeriodo,\"', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); \"), \"\") AS sq_contrapartida_averiado " +
                "FROM( " +
                "SELECT t.CodigoEmpresa, t.Ejercicio, t.AnaCodigoCuenta, " +
                "SUBSTRING(t.CodigoProyecto, 1, 10) AS CodigoProyecto, " +
                "REPLACE(t.ImporteAsiento, ',', '.') as ImporteAsiento, " +
                "IF(t.importe_analitico_perdido_asiento <> 0, REPLACE(t.importe_analitico_perdido_asiento, ',', '.'), 0) AS importe_analitico_perdido_asiento, " +
                "if (t.importe_analitico_perdido_asiento <> 0, t.comentario_perdido_asiento, \"\") AS comentario_perdido_asiento, " +
                "IF(t.importe_analitico_irreparable_asiento <> 0, REPLACE(t.importe_analitico_irreparable_asiento, ',', '.'), 0) AS importe_analitico_irreparable_asiento, " +
                "IF(t.importe_analitico_irreparable_asiento <> 0, t.comentario_irreparable_asiento, \"\") AS comentario_irreparable_asiento, " +
                "REPLACE(t.ImporteContrapartida, ',', '.') as ImporteContrapartida, " +
                "IF(t.importe_analitico_perdido_contrapartida <> 0, REPLACE(t.importe_analitico_perdido_contrapartida, ',', '.'), 0) AS importe_analitico_perdido_contrapartida, " +
                "if (t.importe_analitico_perdido_contrapartida <> 0, t.comentario_perdido_contrapartida, \"\") AS comentario_perdido_contrapartida, " +
                "IF(t.importe_analitico_irreparable_contrapartida <> 0, REPLACE(t.importe_analitico_irreparable_contrapartida, ',', '.'), 0) AS importe_analitico_irreparable_contrapartida, " +
                "IF(t.importe_analitico_irreparable_contrapartida <> 0, t.comentario_irreparable_contrapartida, \"\") AS comentario_irreparable_contrapartida, " +
                "DATE_FORMAT(t.FechaAsiento, '%Y-%m-%d') as FechaAsiento, t.IdDelegacion, t.NumeroPeriodo, DATE_FORMAT(t.FechaGrabacion, '%Y-%m-%d') as FechaGrabacion, t.TipoEntrada, t.StatusAcumulado, t.StatusGenerado, t.FactorCambio " +
                "FROM( " +
                "SELECT " +
                "1001 AS CodigoEmpresa, " +
                "" + filtroEjercicio + " AS Ejercicio, " +
                "60200000 AS AnaCodigoCuenta, " +
                "COALESCE(aeq.asunto, a.asunto) As CodigoProyecto, " +
                "SUM(IFNULL(s.importe_analitico, 0)) AS ImporteAsiento, " +
                "SUM(IF(e.estado_grupo = 'Perdido/Robado' OR ta.id_tipo_albaran_analitico = 2, IFNULL(s.importe_analitico, 0), 0)) " +
                "AS importe_analitico_perdido_asiento,  " +
                "SUBSTRING(CONCAT('Alm. Perdido ', SUBSTRING(alb.cod_albaran_analitico, INSTR(alb.cod_albaran_analitico, '-') + 1), '*GE7/PERD'), 1, 40) AS comentario_perdido_asiento ," +
                "SUM(IF(e.estado_grupo <> 'Perdido/Robado' OR ta.id_tipo_albaran_analitico = 7, IFNULL(s.importe_analitico, 0), 0)) " +
                "AS importe_analitico_irreparable_asiento, " +
                "SUBSTRING(CONCAT('Alm. Averiado ', SUBSTRING(alb.cod_albaran_analitico, INSTR(alb.cod_albaran_analitico, '-') + 1), '*GE7/AV'), 1, 40) AS comentario_irreparable_asiento, " +

                "(SUM(IFNULL(s.importe_analitico, 0)) * -1) AS ImporteContrapartida, " +
                "(SUM(IF(e.estado_grupo = 'Perdido/Robado' OR ta.id_tipo_albaran_analitico = 2, IFNULL(s.importe_analitico, 0), 0)) * -1) " +
                "AS importe_analitico_perdido_contrapartida, " +
                "SUBSTRING(CONCAT('Alm. Perdido ', SUBSTRING(alb.cod_albaran_analitico, INSTR(alb.cod_albaran_analitico, '-') + 1), '*', COALESCE(aeq.asunto, a.asunto)), 1, 40) AS comentario_perdido_contrapartida, " +
                "(SUM(IF(e.estado_grupo <> 'Perdido/Robado' OR ta.id_tipo_albaran_analitico = 7, IFNULL(s.importe_analitico, 0), 0)) * -1) " +
                "AS importe_analitico_irreparable_contrapartida, " +
                "SUBSTRING(CONCAT('Alm. Averiado ', SUBSTRING(alb.cod_albaran_analitico, INSTR(alb.cod_albaran_analitico, '-') + 1), '*', COALESCE(aeq.asunto, a.asunto)), 1, 40) AS comentario_irreparable_contrapartida, " +
                "TIMESTAMP(alb.f_albaran) AS FechaAsiento, " +
                "IFNULL(dlg.cod_delegacion_compras, '') As IdDelegacion, " +
                "MONTH(alb.f_albaran) AS NumeroPeriodo, CAST(NOW() AS DATE) AS FechaGrabacion,  " +
                "'CO' AS TipoEntrada, " +
                "-1 AS StatusAcumulado, -1 AS StatusGenerado, 0 AS FactorCambio " +
                "FROM( " +
                "SELECT hc.id_producto, hc.id_subasunto_cargo As id_subasunto, hc.importe_analitico_cargo AS importe_analitico, " +
                "hc.id_estado, hc.fh_cambio_estado_ini AS fh_cambio_estado, hc.id_albaran_analitico_cargo AS id_albaran " +
                "FROM intranet.historico_estados As hc  " +
                "LEFT JOIN intranet.estados As e ON e.id_estado = hc.id_estado " +
                "WHERE hc.id_albaran_analitico_cargo IS NOT NULL " +
                "AND hc.fh_cambio_estado_ini >= " + fechaDesde + " " +
                "AND hc.fh_cambio_estado_ini <= " + fechaHasta + " " +

                "UNION ALL " +

                "SELECT hb.id_producto, hb.id_subasunto_abono As id_subasunto, " +
                "(hb.importe_analitico_abono * -1) AS importe_analitico, " +
                "hb_prev.id_estado, hb.fh_cambio_estado_ini AS fh_cambio_estado, hb.id_albaran_analitico_abono AS id_albaran " +
                "FROM intranet.historico_estados As hb  " +
                "LEFT JOIN intranet.estados As e ON e.id_estado = hb.id_estado " +
                "INNER JOIN intranet.historico_estados AS hb_prev " +
                "  ON hb_prev.id_producto = hb.id_producto " +
                "  AND hb_prev.id_historico_estado_producto = hb.id_historico_estado_producto - 1 " +
                "WHERE hb.id_albaran_analitico_abono IS NOT NULL " +
                "AND hb.fh_cambio_estado_ini >= " + fechaDesde + " " +
                "AND hb.fh_cambio_estado_ini <= " + fechaHasta + " " +

                "UNION ALL " +

                "SELECT NULL AS id_producto, m.id_subasunto_cargo As id_subasunto, m.importe_analitico_cargo AS importe_analitico, " +
                "NULL AS id_estado, m.fh_mov AS fh_cambio_estado, m.id_albaran_analitico AS id_albaran " +
                "FROM intranet.movimientos_granel As m  " +
                "WHERE m.id_albaran_analitico IS NOT NULL AND(m.id_subasunto_cargo IS NOT NULL OR m.cod_empleado_cargo IS NOT NULL) " +
                "AND m.fh_mov >= " + fechaDesde + " " +
                "AND m.fh_mov <= " + fechaHasta + " " +

                "UNION ALL " +

                "SELECT NULL AS id_producto, m.id_subasunto_abono As id_subasunto, " +
                "(m.importe_analitico_abono * -1) AS importe_analitico, " +
                "NULL AS id_estado, m.fh_mov AS fh_cambio_estado, m.id_albaran_analitico AS id_albaran " +
                "FROM intranet.movimientos_granel As m  " +
                "WHERE m.id_albaran_analitico IS NOT NULL AND(m.id_subasunto_abono IS NOT NULL OR m.cod_empleado_abono IS NOT NULL) " +
                "AND m.fh_mov >= " + fechaDesde + " " +
                "AND m.fh_mov <= " + fechaHasta + " " +

                "UNION ALL " +

                "SELECT rcc.idProducto AS id_producto, rcc.id_subasunto_cargo_p As id_subasunto, " +
                "rcc.importe_analitico_cargo_p AS importe_analitico, " +
                "5 AS id_estado, h.fh_cambio_estado_ini AS fh_cambio_estado, rcc.id_albaran_analitico AS id_albaran " +
                "FROM intranet.revision_cajas_cabecera As rcc  " +
                "LEFT JOIN intranet.historico_estados AS h ON h.id_historico_estado = rcc.id_historico_estado " +
                "WHERE rcc.id_albaran_analitico IS NOT NULL " +
                "AND rcc.f_fin_rev >= " + fechaDesde + " " +
                "AND rcc.f_fin_rev <= " + fechaHasta + " AND rcc.importe_analitico_cargo_p > 0 " +

                "UNION ALL " +

                "SELECT rcc.idProducto AS id_producto, rcc.id_subasunto_cargo_i As id_subasunto, " +
                "rcc.importe_analitico_cargo_i AS importe_analitico, " +
                "4 AS id_estado, h.fh_cambio_estado_ini AS fh_cambio_estado, rcc.id_albaran_analitico AS id_albaran " +
                "FROM intranet.revision_cajas_cabecera As rcc  " +
                "LEFT JOIN intranet.historico_estados AS h ON h.id_historico_estado = rcc.id_historico_estado " +
                "WHERE rcc.id_albaran_analitico IS NOT NULL " +
                "AND rcc.f_fin_rev >= " + fechaDesde + " " +
                "AND rcc.f_fin_rev <= " + fechaHasta + " AND rcc.importe_analitico_cargo_i > 0 " +

                ") AS s " +


                "LEFT JOIN intranet.subasuntos AS su ON su.id_subasunto = s.id_subasunto " +
                "LEFT JOIN intranet.asuntos AS a ON a.id_asunto = su.id_asunto " +
                "LEFT JOIN intranet.asuntos AS aeq ON aeq.id_asunto = a.id_asunto_analitico_equiv " +
                "LEFT JOIN intranet.delegaciones AS dlg ON dlg.id_delegacion = a.id_delegacion_libro_asuntos " +
                "LEFT JOIN intranet.albaranes_analiticos AS alb ON alb.id_albaran_analitico = s.id_albaran " +
                "LEFT JOIN intranet.estados As e ON e.id_estado = s.id_estado " +
                "LEFT JOIN intranet.tipos_albaranes_analiticos As ta ON ta.subasunto_imputacion = su.subasunto " +
                "GROUP BY alb.id_albaran_analitico HAVING ImporteAsiento <> 0) AS t " +
                ") AS x) AS w "
                ;

            System.Data.DataTable resultados = new System.Data.DataTable();
            // MySqlConnector rejects SQL containing @ names it cannot bind as parameters unless
            // Allow User Variables is on. Both the SET and the row numbering depend on this
            // suffix.
            string cadenaAnalitica = cadenaConexion + ";Allow User Variables = True";
            // Because every call opens a new session, @incremental_sage starts again from
            // incremental each time. Numbers carry across calls only if the caller passes the last
            // one used.
            using (MySqlConnection conexion = new MySqlConnection(cadenaAnalitica))
            {
                using (MySqlCommand comandoAuxiliar = new MySqlCommand(consulta, conexion))
                {
                    comandoAuxiliar.CommandType = CommandType.Text;
                    conexion.Open();

                    MySqlDataAdapter adaptadorAuxiliar = new MySqlDataAdapter(consulta, conexion);
                    // The SET statement yields no result set, so Fill loads the rows of the final
                    // SELECT, with column names taken from its aliases.
                    adaptadorAuxiliar.Fill(resultados);

                    //cerramos la conexion
                    conexion.Close();
                }
            }

            return resultados;
        }

        /// <summary>
        /// Returns the pending rows of carga_analitica_sage (estado other than 8) of any tipo,
        /// optionally narrowed by year and month. A value of 0 or less drops that filter, so (0, 0)
        /// returns every pending row. Both numbers are appended as ints, so only digits reach the
        /// SQL.
        /// </summary>
        public DataTable generarConsultasAnaliticaSinGuardar(string cadenaConexion, int ejercicio = 0, int periodo = 0)
        {
            // Rows with a NULL estado are left out as well, because NULL <> 8 is never true.
            string consulta = "SELECT * FROM murano.carga_analitica_sage WHERE estado <> 8 ";

            if (ejercicio > 0)
            {
                consulta += " AND Ejercicio = " + ejercicio;
            }

            if (periodo > 0)
            {
                consulta += " AND NumeroPeriodo = " + periodo;
            }


            System.Data.DataTable resultados = new System.Data.DataTable();
            // The string is used as given, without Allow User Variables, since this query has no @
            // variables.
            using (MySqlConnection conexion = new MySqlConnection(cadenaConexion))
            {
                using (MySqlCommand comandoAuxiliar = new MySqlCommand(consulta, conexion))
                {
                    comandoAuxiliar.CommandType = System.Data.CommandType.Text;
                    conexion.Open();

                    MySqlDataAdapter adaptadorAuxiliar = new MySqlDataAdapter(consulta, conexion);
                    adaptadorAuxiliar.Fill(resultados);

                    //cerramos la conexion
                    conexion.Close();
                }
            }

            return resultados;
        }

        /// <summary>
        /// Writes one log row from a DataRow that must contain every column read below, or the
        /// indexer throws. Null or DBNull values go in as their string form, but the dates go as
        /// dates (DBNull as NULL). cod_empleado_insert is always 7535. A failed insert throws.
        /// </summary>
        public void insertarLogAnalitica(DataRow datos)
        {
            DbCommand cmd = this.ConexionDB.CreateCommand();
            // This writes the salida_granel columns, asiento_perdido and the id_sage columns but
            // no tipo. Such a row therefore stays out of the tipo-filtered plan queries until the
            // UPDATE in asegurarEsquemaAnalitica fills its tipo.
            cmd.CommandText = "INSERT INTO murano.carga_analitica_sage " +
                "(CodigoEmpresa, " +
                "Ejercicio, " +
                "AnaCodigoCuenta, " +
                "CodigoProyecto, " +
                "ImporteAsiento,  " +
                "importe_salida_granel, " +
                "comentario_salida_granel, " +
                "importe_contrapartida_salida_granel, " +
                "comentario_contrapartida_salida_granel, " +
                "FechaAsiento, " +
                "IdDelegacion, " +
                "NumeroPeriodo, " +
                "FechaGrabacion, " +
                "TipoEntrada, " +
                "StatusAcumulado, " +
                "StatusGenerado, " +
                "FactorCambio, " +
                "asiento_perdido, " +
                "sq_asiento_salida_granel, " +
                "sq_contrapartida_salida_granel, " +
                "fh_insert,  " +
                "cod_empleado_insert,  " +
                "id_sage_salida_granel,  " +
                "id_sage_salida_granel_contrapartida,  " +
                "estado)" +
                " VALUES " +
                "(@emp, @ej, @cuenta, @proy, @impAsiento, @impGranel, @comGranel, @impGranelC, @comGranelC, " +
                "@fecha, @deleg, @per, @fgrab, @tent, @stAc, @stGen, @factor, @asiento, @sqGranel, @sqGranelC, " +
                "@fhInsert, 7535, @idSage, @idSageC, @estado);";

            ConexionDB.addParameter("@emp", datos["CodigoEmpresa"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@ej", datos["Ejercicio"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@cuenta", datos["AnaCodigoCuenta"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@proy", datos["CodigoProyecto"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@impAsiento", datos["ImporteAsiento"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@impGranel", datos["importe_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@comGranel", datos["comentario_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@impGranelC", datos["importe_contrapartida_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@comGranelC", datos["comentario_contrapartida_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@fecha", datos["FechaAsiento"], DbType.DateTime, ref cmd);
            ConexionDB.addParameter("@deleg", datos["IdDelegacion"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@per", datos["NumeroPeriodo"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@fgrab", datos["FechaGrabacion"], DbType.DateTime, ref cmd);
            ConexionDB.addParameter("@tent", datos["TipoEntrada"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@stAc", datos["StatusAcumulado"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@stGen", datos["StatusGenerado"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@factor", datos["FactorCambio"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@asiento", datos["asiento_perdido"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@sqGranel", datos["sq_asiento_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@sqGranelC", datos["sq_contrapartida_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@fhInsert", datos["fh_insert"], DbType.DateTime, ref cmd);
            ConexionDB.addParameter("@idSage", datos["id_sage_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@idSageC", datos["id_sage_salida_granel_contrapartida"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@estado", datos["estado"]?.ToString(), DbType.String, ref cmd);

            // Database errors are traced and reach the caller.
            try
            {
                this.ConexionDB.ExecuteNonQuery(cmd, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Marks one carga_analitica_sage row, found by datos["id"], with the two id_sage values
        /// and the estado taken from datos, and stamps fh_insert with the server time to the
        /// millisecond (NOW(3)). datos needs id, both id_sage columns and estado, or the indexer
        /// throws; rows read with SELECT * from this table have them all. Setting estado to '8'
        /// removes the row from the pending reads and keeps it safe from borrarPlanAnalitica. An id
        /// that matches nothing changes no row and raises no error.
        /// </summary>
        public void updateLogAnalitica(DataRow datos)
        {
            DbCommand cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "UPDATE murano.carga_analitica_sage " +
                "SET id_sage_salida_granel = @idSage, " +
                "id_sage_salida_granel_contrapartida = @idSageC, " +
                "fh_insert = NOW(3), " +
                "estado = @estado " +
                " WHERE id = @id";

            // DBNull.ToString() gives an empty string, so a missing id_sage value is written as ''
            // rather than NULL.
            ConexionDB.addParameter("@idSage", datos["id_sage_salida_granel"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@idSageC", datos["id_sage_salida_granel_contrapartida"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@estado", datos["estado"]?.ToString(), DbType.String, ref cmd);
            ConexionDB.addParameter("@id", datos["id"]?.ToString(), DbType.String, ref cmd);

            // As with the insert, failures are traced and reach the caller, so the row is not
            // taken as marked.
            try
            {
                this.ConexionDB.ExecuteNonQuery(cmd, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                throw;
            }
        }

        // Asegura la tabla de carga analítica: añade las columnas "tipo" (EAR | PERDIDAS) y "proyecto_contrapartida".
        // Las filas sin tipo se marcan EAR si tienen datos de granel y PERDIDAS en caso contrario.
        // Migración idempotente (IF NOT EXISTS).
        public void asegurarEsquemaAnalitica()
        {
            // Order matters: the UPDATE reads and writes tipo, so it works only once the first
            // ALTER has added that column. A row with sq_asiento_salida_granel '' and
            // importe_salida_granel NULL gets PERDIDAS, whereas importe_salida_granel 0 is not
            // NULL and gives EAR.
            string[] sqls = new string[]
            {
                "ALTER TABLE murano.carga_analitica_sage ADD COLUMN IF NOT EXISTS tipo VARCHAR(10) NULL AFTER estado",
                "ALTER TABLE murano.carga_analitica_sage ADD COLUMN IF NOT EXISTS proyecto_contrapartida VARCHAR(10) NULL AFTER CodigoProyecto",
                "UPDATE murano.carga_analitica_sage SET tipo = IF((sq_asiento_salida_granel IS NOT NULL AND sq_asiento_salida_granel <> '') OR importe_salida_granel IS NOT NULL, 'EAR', 'PERDIDAS') WHERE tipo IS NULL",
            };
            // Each statement gets its own command and its own try block. A failure, such as a
            // server that rejects IF NOT EXISTS in ALTER TABLE, is traced with the first 60
            // characters of the SQL and the loop goes on. The method never throws, so the caller
            // cannot tell from it whether the columns exist.
            foreach (string s in sqls)
            {
                DbCommand cmd = this.ConexionDB.CreateCommand();
                cmd.CommandText = s;
                try { this.ConexionDB.ExecuteNonQuery(cmd, false); }
                catch (Exception ex) { DatosTrace.Error("asegurarEsquemaAnalitica: " + s.Substring(0, Math.Min(60, s.Length)), ex); }
            }
        }

        // Resumen del plan guardado: total y desglose pendientes/cargados
        public DataTable getResumenPlanAnalitica(string tipo, int ejercicio, int periodo)
        {
            // This always returns one row, because the aggregates have no GROUP BY. estado='8'
            // evaluates to 1 or 0 per row, so SUM counts the matches: estados '8', '1', '1' give
            // total 3, cargados 1, pendientes 2. With no matching rows, total is 0 and both sums
            // are NULL. A row with a NULL estado counts in total but in neither sum.
            DbCommand cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) AS total, SUM(estado='8') AS cargados, SUM(estado<>'8') AS pendientes " +
                "FROM murano.carga_analitica_sage WHERE tipo=@tipo AND Ejercicio=@ej AND NumeroPeriodo=@per";
            ConexionDB.addParameter("@tipo", tipo, DbType.String, ref cmd);
            ConexionDB.addParameter("@ej", ejercicio, DbType.Int32, ref cmd);
            ConexionDB.addParameter("@per", periodo, DbType.Int32, ref cmd);
            return this.ConexionDB.ExecuteDataTable(cmd);
        }

        // Borra SOLO las filas pendientes (estado <> 8) del plan; conserva las ya cargadas
        public int borrarPlanAnalitica(string tipo, int ejercicio, int periodo)
        {
            DbCommand cmd = this.ConexionDB.CreateCommand();
            // Rows with a NULL tipo or NULL estado never match, so they are kept.
            cmd.CommandText = "DELETE FROM murano.carga_analitica_sage WHERE tipo=@tipo AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8'";
            ConexionDB.addParameter("@tipo", tipo, DbType.String, ref cmd);
            ConexionDB.addParameter("@ej", ejercicio, DbType.Int32, ref cmd);
            ConexionDB.addParameter("@per", periodo, DbType.Int32, ref cmd);
            // Returns the number of deleted rows, or 0 when nothing is pending. On a database
            // error it traces and returns -1 rather than throwing, so callers must check for -1.
            try { return this.ConexionDB.ExecuteNonQuery(cmd, false); }
            catch (Exception ex) { DatosTrace.Error("borrarPlanAnalitica", ex); return -1; }
        }

        // Inserta una fila ya mapeada en la tabla de carga analítica, con su tipo y todas las columnas del plan.
        public bool insertarPlanAnalitica(DataRow d, string tipo)
        {
            // Rows go in with estado '1' and fh_insert from the server clock, so they count as
            // pending until updateLogAnalitica sets another estado. On any database error this
            // returns false after tracing instead of throwing, so a caller looping over rows must
            // check each result.
            DbCommand cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "INSERT INTO murano.carga_analitica_sage (tipo, CodigoEmpresa, Ejercicio, AnaCodigoCuenta, " +
                "CodigoProyecto, proyecto_contrapartida, ImporteAsiento, importe_analitico_perdido_asiento, comentario_perdido_asiento, " +
                "importe_analitico_irreparable_asiento, comentario_irreparable_asiento, ImporteContrapartida, " +
                "importe_analitico_perdido_contrapartida, comentario_perdido_contrapartida, importe_analitico_irreparable_contrapartida, " +
                "comentario_irreparable_contrapartida, importe_salida_granel, comentario_salida_granel, " +
                "importe_contrapartida_salida_granel, comentario_contrapartida_salida_granel, FechaAsiento, IdDelegacion, " +
                "NumeroPeriodo, FechaGrabacion, TipoEntrada, StatusAcumulado, StatusGenerado, FactorCambio, fh_insert, estado) " +
                "VALUES (@tipo, @emp, @ej, @cuenta, @proy, @proyContra, @impAsiento, @impPerdA, @comPerdA, @impIrrA, @comIrrA, @impContra, " +
                "@impPerdC, @comPerdC, @impIrrC, @comIrrC, @impGranel, @comGranel, @impGranelC, @comGranelC, @fecha, @deleg, " +
                "@per, @fgrab, @tent, @stAc, @stGen, @factor, NOW(3), '1')";

            // Any tipo other than exactly "EAR" (case matters) takes the other branch. EAR rows
            // keep the salida_granel columns and take proyecto_contrapartida from
            // asunto_orig_analitico, leaving every perdido and irreparable column NULL. Other rows
            // keep those columns and leave the granel ones and proyecto_contrapartida NULL.
            // CodigoProyecto, both main amounts and the date, period and status columns are stored
            // in both cases.
            bool esEar = (tipo == "EAR");
            // Reads a column leniently: a column missing from the row's table, a DBNull, or a
            // value whose text is empty all become DBNull, so rows from differently shaped tables
            // can be passed. A value such as '0' or ' ' is kept, and the original object, not its
            // text, is bound.
            Func<string, object> v = c => d.Table.Columns.Contains(c) && d[c] != DBNull.Value && d[c].ToString() != "" ? d[c] : (object)DBNull.Value;

            ConexionDB.addParameter("@tipo", tipo, DbType.String, ref cmd);
            ConexionDB.addParameter("@emp", v("CodigoEmpresa"), DbType.String, ref cmd);
            ConexionDB.addParameter("@ej", v("Ejercicio"), DbType.String, ref cmd);
            ConexionDB.addParameter("@cuenta", v("AnaCodigoCuenta"), DbType.String, ref cmd);
            ConexionDB.addParameter("@proy", v("CodigoProyecto"), DbType.String, ref cmd);
            ConexionDB.addParameter("@proyContra", esEar ? v("asunto_orig_analitico") : (object)DBNull.Value, DbType.String, ref cmd);
            ConexionDB.addParameter("@impAsiento", v("ImporteAsiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impPerdA", esEar ? (object)DBNull.Value : v("importe_analitico_perdido_asiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@comPerdA", esEar ? (object)DBNull.Value : v("comentario_perdido_asiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impIrrA", esEar ? (object)DBNull.Value : v("importe_analitico_irreparable_asiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@comIrrA", esEar ? (object)DBNull.Value : v("comentario_irreparable_asiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impContra", v("ImporteContrapartida"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impPerdC", esEar ? (object)DBNull.Value : v("importe_analitico_perdido_contrapartida"), DbType.String, ref cmd);
            ConexionDB.addParameter("@comPerdC", esEar ? (object)DBNull.Value : v("comentario_perdido_contrapartida"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impIrrC", esEar ? (object)DBNull.Value : v("importe_analitico_irreparable_contrapartida"), DbType.String, ref cmd);
            ConexionDB.addParameter("@comIrrC", esEar ? (object)DBNull.Value : v("comentario_irreparable_contrapartida"), DbType.String, ref cmd);
            ConexionDB.addParameter("@impGranel", esEar ? v("importe_salida_granel") : (object)DBNull.Value, DbType.String, ref cmd);
            ConexionDB.addParameter("@comGranel", esEar ? v("comentario_salida_granel") : (object)DBNull.Value, DbType.String, ref cmd);
            ConexionDB.addParameter("@impGranelC", esEar ? v("importe_contrapartida_salida_granel") : (object)DBNull.Value, DbType.String, ref cmd);
            ConexionDB.addParameter("@comGranelC", esEar ? v("comentario_contrapartida_salida_granel") : (object)DBNull.Value, DbType.String, ref cmd);
            ConexionDB.addParameter("@fecha", v("FechaAsiento"), DbType.String, ref cmd);
            ConexionDB.addParameter("@deleg", v("IdDelegacion"), DbType.String, ref cmd);
            ConexionDB.addParameter("@per", v("NumeroPeriodo"), DbType.String, ref cmd);
            ConexionDB.addParameter("@fgrab", v("FechaGrabacion"), DbType.String, ref cmd);
            ConexionDB.addParameter("@tent", v("TipoEntrada"), DbType.String, ref cmd);
            ConexionDB.addParameter("@stAc", v("StatusAcumulado"), DbType.String, ref cmd);
            ConexionDB.addParameter("@stGen", v("StatusGenerado"), DbType.String, ref cmd);
            ConexionDB.addParameter("@factor", v("FactorCambio"), DbType.String, ref cmd);

            try
            {
                this.ConexionDB.ExecuteNonQuery(cmd, false);
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error("insertarPlanAnalitica", ex);
                return false;
            }
        }

        // Lee las filas pendientes del plan guardado (estado <> 8) para subir a Sage
        public DataTable getPlanPendienteAnalitica(string tipo, int ejercicio, int periodo)
        {
            // Rows come back in id order, and each carries the id that updateLogAnalitica needs to
            // mark it. Rows whose tipo is still NULL, such as those written by
            // insertarLogAnalitica before the schema UPDATE runs, are not returned.
            DbCommand cmd = this.ConexionDB.CreateCommand();
            cmd.CommandText = "SELECT * FROM murano.carga_analitica_sage " +
                "WHERE tipo=@tipo AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8' ORDER BY id";
            ConexionDB.addParameter("@tipo", tipo, DbType.String, ref cmd);
            ConexionDB.addParameter("@ej", ejercicio, DbType.Int32, ref cmd);
            ConexionDB.addParameter("@per", periodo, DbType.Int32, ref cmd);
            return this.ConexionDB.ExecuteDataTable(cmd);
        }
    }
}
