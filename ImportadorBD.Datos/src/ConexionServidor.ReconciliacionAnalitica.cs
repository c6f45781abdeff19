/*
 * Reads and updates the rows of murano.carga_analitica_sage, in which each planned analytic entry
 * has up to six slots, and compares them with the movements stored in
 * murano.murano_AnaMovimientos. Write methods move a row to estado 8 and store its UIDs, either
 * from explicit values, by automatic matching in casarUidsAnalitica, or by manual matching through
 * actualizarUidApunte and resolverPrevaleceSage. Read methods build per-slot SQL from small string
 * tables, run it against a shared ConexionDB, and return DataTables for reports and manual review.
 * ReconSlots, getApuntesFaltantes and ApunteCols share the slot labels ("Perdido asiento", "Granel
 * origen" and so on), so a row from one report can be looked up again. The allowed column lists in
 * the write methods match the UID and amount column names that those reports return.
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
            /// <summary>
            /// Marca un apunte de carga_analitica_sage como cargado (estado 8): guarda el asiento
            /// y los seis UID analíticos y sella fh_insert con la hora actual.
            /// </summary>
            public bool actualizarPlanCargado(long id, long asiento, string uidPerdA, string uidPerdC, string uidIrrA, string uidIrrC, string uidGranel, string uidGranelC)
            {
                // Each method creates its own command from the shared ConexionDB, so no command
                // state is carried between calls.
                DbCommand c = ConexionDB.CreateCommand();
                // Sets every UID column and the asiento together with estado '8', so one statement
                // leaves the row fully loaded. NOW(3) stamps the current time with millisecond
                // precision, and the row is selected only by @id.
                c.CommandText = "UPDATE murano.carga_analitica_sage SET asiento_perdido=@asiento, " +
                    "id_sage_perdido_asiento=@u1, id_sage_perdido_contrapartida=@u2, " +
                    "id_sage_irreparable_asiento=@u3, id_sage_irreparable_contrapartida=@u4, " +
                    "id_sage_salida_granel=@u5, id_sage_salida_granel_contrapartida=@u6, " +
                    "fh_insert=NOW(3), estado='8' WHERE id=@id";
                // The asiento is bound as Int64 and fills asiento_perdido, which the Perdido and
                // Averiado match conditions elsewhere in this class compare against
                // murano_AnaMovimientos.Asiento.
                ConexionDB.addParameter("@asiento", asiento, DbType.Int64, ref c);
                // A null UID is stored as an empty string. casarUidsAnalitica treats both NULL and
                // '' as "no UID yet", so these slots can still be filled automatically later.
                ConexionDB.addParameter("@u1", uidPerdA ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u2", uidPerdC ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u3", uidIrrA ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u4", uidIrrC ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u5", uidGranel ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u6", uidGranelC ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@id", id, DbType.Int64, ref c);
                // Failures come back as false rather than as an exception, so the caller must
                // check the result to learn whether the row reached estado 8.
                try
                {
                    ConexionDB.ExecuteNonQuery(c, false);
                    return true;
                }
                catch (Exception ex)
                {
                    // The row id is written to the log so the failing update can be traced to one
                    // row.
                    DatosTrace.Error("actualizarPlanCargado id=" + id.ToString(), ex);
                    return false;
                }
            }

            /// <summary>
            /// Proyectos con apuntes aún no cargados (estado distinto de 8) de un tipo, ejercicio y
            /// periodo: por proyecto y rol (cargo/abono) da nº de asientos e importe, junto con el
            /// asunto de la intranet y su equivalente analítico actual.
            /// </summary>
            public DataTable getProyectosPlanPendiente(string tipo, int ejercicio, int periodo)
            {
                // There is no try block, so any exception from ExecuteDataTable goes straight to
                // the caller.
                DbCommand c = ConexionDB.CreateCommand();
                // Four UNION ALL branches each give (proyecto, rol, importe). Every pending row
                // adds its own project as 'cargo'. Only when @tipo is 'EAR' does the contrapartida
                // project add an 'abono'. Only when @tipo is 'PERDIDAS' do the fixed projects
                // GE7/PERD and GE7/AV add an 'abono', and only for non-zero amounts. Grouping then
                // counts and sums per project and role. For example, three pending rows of 10.00
                // for one project give one 'cargo' row with asientos 3 and importe 30.00.
                c.CommandText =
                    "SELECT p.proyecto, p.rol, COUNT(*) AS asientos, SUM(p.importe) AS importe, a.id_asunto, aeq.asunto AS equivalente_actual " +
                    "FROM (" +
                    " SELECT CodigoProyecto AS proyecto, 'cargo' AS rol, CAST(ImporteAsiento AS DECIMAL(33,2)) AS importe" +
                    " FROM murano.carga_analitica_sage WHERE tipo=@tipo AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8'" +
                    " UNION ALL" +
                    " SELECT proyecto_contrapartida, 'abono', CAST(ImporteContrapartida AS DECIMAL(33,2))" +
                    " FROM murano.carga_analitica_sage WHERE tipo=@tipo AND tipo='EAR' AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8'" +
                    " UNION ALL" +
                    " SELECT 'GE7/PERD', 'abono', CAST(importe_analitico_perdido_contrapartida AS DECIMAL(33,2))" +
                    " FROM murano.carga_analitica_sage WHERE tipo=@tipo AND tipo='PERDIDAS' AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8'" +
                    " AND IFNULL(importe_analitico_perdido_contrapartida,0)<>0" +
                    " UNION ALL" +
                    " SELECT 'GE7/AV', 'abono', CAST(importe_analitico_irreparable_contrapartida AS DECIMAL(33,2))" +
                    " FROM murano.carga_analitica_sage WHERE tipo=@tipo AND tipo='PERDIDAS' AND Ejercicio=@ej AND NumeroPeriodo=@per AND estado<>'8'" +
                    " AND IFNULL(importe_analitico_irreparable_contrapartida,0)<>0" +
                    ") AS p " +
                    "LEFT JOIN intranet.asuntos a ON a.asunto = p.proyecto " +
                    "LEFT JOIN intranet.asuntos aeq ON aeq.id_asunto = COALESCE(a.id_asunto_analitico_existencias_AR, a.id_asunto_analitico_equiv) " +
                    "GROUP BY p.proyecto, p.rol, a.id_asunto, aeq.asunto " +
                    "ORDER BY p.proyecto, p.rol";
                // The same @tipo, @ej and @per parameters are used by all four branches. The extra
                // literal checks on tipo decide which branches can return rows at all.
                ConexionDB.addParameter("@tipo", tipo, DbType.String, ref c);
                ConexionDB.addParameter("@ej", ejercicio, DbType.Int32, ref c);
                ConexionDB.addParameter("@per", periodo, DbType.Int32, ref c);
                // The LEFT JOINs keep projects that have no asunto in intranet.asuntos; those rows
                // have a NULL id_asunto and a NULL equivalente_actual. The equivalent takes
                // id_asunto_analitico_existencias_AR first and falls back to
                // id_asunto_analitico_equiv.
                return ConexionDB.ExecuteDataTable(c);
            }

            /// <summary>
            /// Vuelca en carga_analitica_sage los UID analíticos y fh_insert de la fila dada y
            /// la deja en estado 8.
            /// </summary>
            public void validacionAnalitica(DataRow datos)
            {
                // Unlike actualizarPlanCargado, this method leaves asiento_perdido unchanged and
                // takes fh_insert from the row instead of the server clock.
                DbCommand c = ConexionDB.CreateCommand();
                // estado is written as the number 8 here, while other statements in this class
                // compare it with the string '8'.
                c.CommandText = "UPDATE murano.carga_analitica_sage SET id_sage_perdido_asiento = @u1, " +
                    "id_sage_perdido_contrapartida = @u2, id_sage_irreparable_asiento = @u3, " +
                    "id_sage_irreparable_contrapartida = @u4, id_sage_salida_granel = @u5, " +
                    "id_sage_salida_granel_contrapartida = @u6, fh_insert = @fh, estado = 8 WHERE id = @id";
                // Reading a column the DataRow lacks throws before any SQL runs. A DBNull value
                // turns into an empty string through ToString.
                ConexionDB.addParameter("@u1", datos["id_sage_perdido_asiento"]?.ToString() ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u2", datos["id_sage_perdido_contrapartida"]?.ToString() ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u3", datos["id_sage_irreparable_asiento"]?.ToString() ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u4", datos["id_sage_irreparable_contrapartida"]?.ToString() ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u5", datos["id_sage_salida_granel"]?.ToString() ?? "", DbType.String, ref c);
                ConexionDB.addParameter("@u6", datos["id_sage_salida_granel_contrapartida"]?.ToString() ?? "", DbType.String, ref c);
                // fh_insert is passed through as it is, so a DBNull in the row reaches the
                // database as the parameter value.
                ConexionDB.addParameter("@fh", datos["fh_insert"], DbType.DateTime, ref c);
                // The id is bound as a string built from the row value, not as Int64 as in
                // actualizarPlanCargado.
                ConexionDB.addParameter("@id", datos["id"]?.ToString() ?? "", DbType.String, ref c);
                try
                {
                    ConexionDB.ExecuteNonQuery(c, false);
                }
                catch (Exception ex)
                {
                    // Errors are logged and reach the caller, so the row is not taken as validated.
                    DatosTrace.Error(ex.Message, ex);
                    // Rethrowing after logging keeps the original stack trace for the caller.
                    throw;
                }
            }

            /// <summary>
            /// Rellena los UID vacíos de carga_analitica_sage con la posición (AnalitPosicion) de
            /// murano_AnaMovimientos, emparejando cada apunte por empresa, ejercicio y su clave
            /// (primero la completa, luego una más laxa). Solo se acepta cuando el emparejado
            /// apunta a un único UID; si hay varios, queda sin casar. Solo rellena columnas
            /// vacías (no pisa). $tipo solo aparece en el resumen devuelto. $mesesAtras 0 = todo.
            /// </summary>
            public string casarUidsAnalitica(int mesesAtras, string tipo)
            {
                // When mesesAtras > 0, only rows whose FechaAsiento is on or after the first day
                // of the month (mesesAtras - 1) months back are kept. For example, mesesAtras = 3
                // keeps the current month and the two before it, and mesesAtras = 1 keeps only the
                // current month. When mesesAtras is 0 or negative, no date filter is added.
                string periodo = mesesAtras > 0
                    ? " AND c.FechaAsiento >= DATE_SUB(CAST(DATE_FORMAT(NOW(),'%Y-%m-01') AS DATE), INTERVAL " + (mesesAtras - 1) + " MONTH)"
                    : "";
                // ranura => [columna UID, filtro de importe, emparejado estricto, emparejado laxo]
                // {A} = alias de AnaMovimientos en la subconsulta.
                string[][] slots = new string[][]
                {
                    new string[]{"id_sage_perdido_asiento",
                        "IFNULL(c.importe_analitico_perdido_asiento,0)<>0",
                        "{A}.Asiento=c.asiento_perdido AND {A}.CodigoProyecto=c.CodigoProyecto AND {A}.Comentario=c.comentario_perdido_asiento",
                        "{A}.CodigoProyecto=c.CodigoProyecto AND {A}.Comentario=c.comentario_perdido_asiento"},
                    new string[]{"id_sage_perdido_contrapartida",
                        "IFNULL(c.importe_analitico_perdido_contrapartida,0)<>0",
                        "{A}.Asiento=c.asiento_perdido AND {A}.CodigoProyecto='GE7/PERD' AND {A}.Comentario=c.comentario_perdido_contrapartida",
                        "{A}.CodigoProyecto='GE7/PERD' AND {A}.Comentario=c.comentario_perdido_contrapartida"},
                    new string[]{"id_sage_irreparable_asiento",
                        "IFNULL(c.importe_analitico_irreparable_asiento,0)<>0",
                        "{A}.Asiento=c.asiento_perdido AND {A}.CodigoProyecto=c.CodigoProyecto AND {A}.Comentario=c.comentario_irreparable_asiento",
                        "{A}.CodigoProyecto=c.CodigoProyecto AND {A}.Comentario=c.comentario_irreparable_asiento"},
                    new string[]{"id_sage_irreparable_contrapartida",
                        "IFNULL(c.importe_analitico_irreparable_contrapartida,0)<>0",
                        "{A}.Asiento=c.asiento_perdido AND {A}.CodigoProyecto='GE7/AV' AND {A}.Comentario=c.comentario_irreparable_contrapartida",
                        "{A}.CodigoProyecto='GE7/AV' AND {A}.Comentario=c.comentario_irreparable_contrapartida"},
                    new string[]{"id_sage_salida_granel",
                        "IFNULL(c.importe_salida_granel,0)<>0",
                        "{A}.CodigoProyecto=c.CodigoProyecto AND {A}.Comentario=c.comentario_salida_granel",
                        "{A}.Comentario=c.comentario_salida_granel"},
                    new string[]{"id_sage_salida_granel_contrapartida",
                        "IFNULL(c.importe_contrapartida_salida_granel,0)<>0",
                        "{A}.CodigoProyecto=c.proyecto_contrapartida AND {A}.Comentario=c.comentario_contrapartida_salida_granel",
                        "{A}.Comentario=c.comentario_contrapartida_salida_granel"},
                };

                // total sums the counts of all six slots. detalle records one "column=count" pair
                // per slot for the summary text.
                int total = 0;
                StringBuilder detalle = new StringBuilder();
                // Slots are handled one after another, each with its own UPDATE statements. A
                // failure in one slot does not stop the rest.
                foreach (string[] s in slots)
                {
                    string idSageCol = s[0];
                    string gate = s[1];
                    // A slot counts as missing its UID when the column is NULL or empty, so both
                    // forms are filled.
                    string faltaUid = "(c." + idSageCol + " IS NULL OR c." + idSageCol + "='')";
                    // Only loaded rows (estado '8') are considered, and the gate skips slots whose
                    // planned amount is zero or NULL, since those never produce a movement to
                    // match.
                    string baseWhere = "c.estado='8'" + periodo + " AND " + faltaUid + " AND " + gate;
                    int afectados = 0;
                    // Phase 0 uses the strict condition and phase 1 the lax one. baseWhere is
                    // checked again when each UPDATE runs, so rows filled in phase 0 already fail
                    // faltaUid and are not touched by phase 1.
                    for (int fase = 0; fase < 2; fase++)
                    {
                        // The {A} placeholder becomes the alias m used for murano_AnaMovimientos
                        // in the subquery below.
                        string cond = s[2 + fase].Replace("{A}", "m");
                        // The join always requires the same CodigoEmpresa and Ejercicio, plus the
                        // slot condition. HAVING COUNT(DISTINCT m.AnalitPosicion)=1 keeps only
                        // rows whose matches all share one position, so MAX returns that single
                        // value. A row that matches positions 101 and 102 is left unmatched.
                        string selectUid =
                            "SELECT c.id AS cid, MAX(m.AnalitPosicion) AS uid " +
                            "FROM murano.carga_analitica_sage c " +
                            "JOIN murano.murano_AnaMovimientos m " +
                            "  ON m.CodigoEmpresa=c.CodigoEmpresa AND m.Ejercicio=c.Ejercicio AND " + cond + " " +
                            "WHERE " + baseWhere + " " +
                            "GROUP BY c.id " +
                            "HAVING COUNT(DISTINCT m.AnalitPosicion)=1";
                        // Each phase runs in its own try block, so a failing statement is logged
                        // and adds nothing to afectados, while the next phase and the next slot
                        // still run.
                        try
                        {
                            DbCommand c = ConexionDB.CreateCommand();
                            // Joining the grouped subquery to the target table lets one UPDATE
                            // write each row's single matched position into the slot's UID column.
                            c.CommandText = "UPDATE murano.carga_analitica_sage cc JOIN (" + selectUid + ") t ON t.cid=cc.id SET cc." + idSageCol + "=t.uid";
                            // afectados adds up the counts returned by ExecuteNonQuery for both
                            // phases of this slot.
                            afectados += ConexionDB.ExecuteNonQuery(c, false);
                        }
                        catch (Exception ex)
                        {
                            // The message does not include the slot, so the logged exception is
                            // the only detail of which statement failed.
                            DatosTrace.Error("casarUidsAnalitica update", ex);
                        }
                    }
                    total += afectados;
                    detalle.Append(idSageCol + "=" + afectados + "  ");
                }
                return "casar analitica (" + tipo + ", " + (mesesAtras > 0 ? "últimos " + mesesAtras + " meses" : "todo") + "): " + total + " UID rellenados [" + detalle.ToString().Trim() + "]";
            }

            /// <summary>
            /// Comprobador de analítica: agrega por ejercicio/periodo y compara el nº de apuntes
            /// previstos (interfaz) con los que Sage ha aplicado (AnaMovimientos), emparejando por
            /// empresa+ejercicio+periodo y la clave de cada apunte (en EAR solo el comentario).
            /// Además saca cuántos llevan número de posición (UID). Solo lectura.
            /// $mesesAtras 0 = todo; $tipo: "PERDIDAS" (CASDST) o "EAR" (CASENT).
            /// </summary>
            public DataTable verificarAnaliticaResumen(int mesesAtras, string tipo)
            {
                // This uses the same FechaAsiento cutoff as casarUidsAnalitica: it starts at the
                // first day of the month (mesesAtras - 1) months back, or there is no filter when
                // mesesAtras is 0 or less.
                string periodo = mesesAtras > 0
                    ? " AND c.FechaAsiento >= DATE_SUB(CAST(DATE_FORMAT(NOW(),'%Y-%m-01') AS DATE), INTERVAL " + (mesesAtras - 1) + " MONTH)"
                    : "";
                // Any tipo other than "EAR", compared without regard to case, is handled as
                // PERDIDAS, both here and in the literal tipo filter of the final query.
                bool ear = string.Equals(tipo, "EAR", StringComparison.OrdinalIgnoreCase);
                // The distinct key for the ident CTE. Each slot's join condition below compares
                // every column of this key, so a LEFT JOIN to ident matches at most one row and
                // does not multiply the rows of carga_analitica_sage.
                string claveIdent = ear
                    ? "CodigoEmpresa, Ejercicio, NumeroPeriodo, Comentario"
                    : "CodigoEmpresa, Ejercicio, NumeroPeriodo, Asiento, CodigoProyecto, Comentario";
                // ranura => [filtro de importe, columna UID, emparejado con {a} = alias de ident]
                string[][] slots;
                // EAR has two slots, the bulk origin and its contrapartida. PERDIDAS has four:
                // lost and damaged, each on the asiento and on the contrapartida.
                if (ear)
                {
                    slots = new string[][] {
                        new string[] {"IFNULL(c.importe_salida_granel,0)<>0", "c.id_sage_salida_granel",
                            "{a}.Comentario=c.comentario_salida_granel"},
                        new string[] {"IFNULL(c.importe_contrapartida_salida_granel,0)<>0", "c.id_sage_salida_granel_contrapartida",
                            "{a}.Comentario=c.comentario_contrapartida_salida_granel"},
                    };
                }
                else
                {
                    slots = new string[][] {
                        new string[] {"IFNULL(c.importe_analitico_perdido_asiento,0)<>0", "c.id_sage_perdido_asiento",
                            "{a}.Asiento=c.asiento_perdido AND {a}.CodigoProyecto=c.CodigoProyecto AND {a}.Comentario=c.comentario_perdido_asiento"},
                        new string[] {"IFNULL(c.importe_analitico_perdido_contrapartida,0)<>0", "c.id_sage_perdido_contrapartida",
                            "{a}.Asiento=c.asiento_perdido AND {a}.CodigoProyecto='GE7/PERD' AND {a}.Comentario=c.comentario_perdido_contrapartida"},
                        new string[] {"IFNULL(c.importe_analitico_irreparable_asiento,0)<>0", "c.id_sage_irreparable_asiento",
                            "{a}.Asiento=c.asiento_perdido AND {a}.CodigoProyecto=c.CodigoProyecto AND {a}.Comentario=c.comentario_irreparable_asiento"},
                        new string[] {"IFNULL(c.importe_analitico_irreparable_contrapartida,0)<>0", "c.id_sage_irreparable_contrapartida",
                            "{a}.Asiento=c.asiento_perdido AND {a}.CodigoProyecto='GE7/AV' AND {a}.Comentario=c.comentario_irreparable_contrapartida"},
                    };
                }
                // These builders collect the "+"-joined SUM expressions for the three counts and
                // the LEFT JOIN clauses, one piece per slot.
                StringBuilder sumApuntes = new StringBuilder();
                StringBuilder sumEnSage = new StringBuilder();
                StringBuilder sumConUid = new StringBuilder();
                StringBuilder joins = new StringBuilder();
                // For example, with two EAR slots this produces "SUM(g0)+SUM(g1)" for Apuntes, and
                // aliases j0/u0 and j1/u1 for the joins.
                for (int w = 0; w < slots.Length; w++)
                {
                    // A "+" goes only between terms, so the first slot's term has no leading
                    // operator.
                    if (w > 0)
                    {
                        sumApuntes.Append("+");
                        sumEnSage.Append("+");
                        sumConUid.Append("+");
                    }
                    string gate = slots[w][0];
                    string uidCol = slots[w][1];
                    // Each slot gets its own aliases, jN for ident and uN for the UID lookup, so
                    // the joins of different slots do not clash.
                    string aliasIdent = "j" + w;
                    string aliasUid = "u" + w;
                    // The slot condition is rewritten to use this slot's ident alias in place of
                    // {a}.
                    string on = slots[w][2].Replace("{a}", aliasIdent);
                    sumApuntes.Append("SUM(" + gate + ")");
                    // In MySQL a boolean adds 1 when true. A slot counts as "En Sage" when its
                    // amount is non-zero and an ident row matched, which the join shows as a
                    // non-NULL Comentario.
                    sumEnSage.Append("SUM((" + gate + ") AND " + aliasIdent + ".Comentario IS NOT NULL)");
                    // A slot counts as "Con UID" when its stored UID equals an existing
                    // AnalitPosicion, not just when the column is filled in.
                    sumConUid.Append("SUM((" + gate + ") AND " + aliasUid + ".AnalitPosicion IS NOT NULL)");
                    // Besides the slot condition, the ident join requires the same CodigoEmpresa,
                    // Ejercicio and NumeroPeriodo, so a matching movement in another period does
                    // not count.
                    joins.Append(" LEFT JOIN ident " + aliasIdent + " ON " + aliasIdent + ".CodigoEmpresa=c.CodigoEmpresa AND " + aliasIdent + ".Ejercicio=c.Ejercicio AND " + aliasIdent + ".NumeroPeriodo=c.NumeroPeriodo AND " + on);
                    // This join uses the UID column of carga_analitica_sage directly. When the UID
                    // is empty or has no matching movement, the uN columns are NULL.
                    joins.Append(" LEFT JOIN murano.murano_AnaMovimientos " + aliasUid + " ON " + aliasUid + ".AnalitPosicion=" + uidCol);
                }
                // The result has one row per Ejercicio and NumeroPeriodo, newest first. Asientos
                // counts the rows of carga_analitica_sage, and Apuntes counts their slots with a
                // non-zero amount.
                string q =
                    "WITH ident AS (SELECT DISTINCT " + claveIdent + " FROM murano.murano_AnaMovimientos) " +
                    "SELECT c.Ejercicio, c.NumeroPeriodo AS Periodo, COUNT(*) AS Asientos, " +
                    "(" + sumApuntes.ToString() + ") AS Apuntes, " +
                    "(" + sumEnSage.ToString() + ") AS `En Sage`, " +
                    "(" + sumConUid.ToString() + ") AS `Con UID` " +
                    "FROM murano.carga_analitica_sage c" + joins.ToString() +
                    " WHERE c.estado='8' AND c.tipo='" + (ear ? "EAR" : "PERDIDAS") + "'" + periodo +
                    " GROUP BY c.Ejercicio, c.NumeroPeriodo ORDER BY c.Ejercicio DESC, c.NumeroPeriodo DESC";
                DbCommand cmd = ConexionDB.CreateCommand();
                cmd.CommandText = q;
                DataTable dt;
                // If the query fails, the error is logged and an empty DataTable with no columns
                // is returned, so callers cannot rely on any column being present.
                try
                {
                    dt = ConexionDB.ExecuteDataTable(cmd);
                }
                catch (Exception ex)
                {
                    DatosTrace.Error("verificarAnaliticaResumen", ex);
                    return new DataTable();
                }
                // The two derived columns are added only if the query did not already return them.
                if (!dt.Columns.Contains("Faltan"))
                {
                    dt.Columns.Add("Faltan", typeof(long));
                }
                if (!dt.Columns.Contains("Sin UID"))
                {
                    dt.Columns.Add("Sin UID", typeof(long));
                }
                foreach (DataRow r in dt.Rows)
                {
                    // SUM values come back from the provider as a numeric type, and
                    // Convert.ToInt64 brings them to long before subtracting.
                    long previstos = Convert.ToInt64(r["Apuntes"]);
                    long enSage = Convert.ToInt64(r["En Sage"]);
                    long conUid = Convert.ToInt64(r["Con UID"]);
                    // Faltan is the number of planned slots with no matching movement, and Sin UID
                    // is the number with no valid position. For example, Apuntes 10, En Sage 8 and
                    // Con UID 6 give Faltan 2 and Sin UID 4.
                    r["Faltan"] = previstos - enSage;
                    r["Sin UID"] = previstos - conUid;
                }
                // Moving the derived columns puts each one right after the count it comes from:
                // Faltan after En Sage, and Sin UID after Con UID.
                if (dt.Columns.Contains("Faltan")) dt.Columns["Faltan"].SetOrdinal(dt.Columns["En Sage"].Ordinal + 1);
                if (dt.Columns.Contains("Sin UID")) dt.Columns["Sin UID"].SetOrdinal(dt.Columns["Con UID"].Ordinal + 1);
                return dt;
            }

            // Ranuras de conciliación por tipo: nombre visible, columna de importe previsto,
            // columna de comentario, proyecto y emparejado con AnaMovimientos.
            private static string[][] ReconSlots(string tipo)
            {
                // Each slot has five entries: [0] a label shown as Apunte, [1] the planned amount
                // column, [2] the comment column, [3] an SQL expression for Proyecto, and [4] the
                // join condition using alias m. Any tipo other than "EAR", compared without regard
                // to case, gets the four PERDIDAS slots.
                if (string.Equals(tipo, "EAR", StringComparison.OrdinalIgnoreCase))
                {
                    return new string[][] {
                        new string[] {"Granel origen", "importe_salida_granel", "comentario_salida_granel", "c.CodigoProyecto",
                            "m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_salida_granel"},
                        new string[] {"Granel contrap.", "importe_contrapartida_salida_granel", "comentario_contrapartida_salida_granel", "''",
                            "m.Comentario=c.comentario_contrapartida_salida_granel"},
                    };
                }
                // The contrapartida slots report a fixed project literal, GE7/PERD or GE7/AV,
                // which matches the fixed CodigoProyecto used in their join condition.
                return new string[][] {
                    new string[] {"Perdido asiento", "importe_analitico_perdido_asiento", "comentario_perdido_asiento", "c.CodigoProyecto",
                        "m.Asiento=c.asiento_perdido AND m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_perdido_asiento"},
                    new string[] {"Perdido contrap.", "importe_analitico_perdido_contrapartida", "comentario_perdido_contrapartida", "'GE7/PERD'",
                        "m.Asiento=c.asiento_perdido AND m.CodigoProyecto='GE7/PERD' AND m.Comentario=c.comentario_perdido_contrapartida"},
                    new string[] {"Averiado asiento", "importe_analitico_irreparable_asiento", "comentario_irreparable_asiento", "c.CodigoProyecto",
                        "m.Asiento=c.asiento_perdido AND m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_irreparable_asiento"},
                    new string[] {"Averiado contrap.", "importe_analitico_irreparable_contrapartida", "comentario_irreparable_contrapartida", "'GE7/AV'",
                        "m.Asiento=c.asiento_perdido AND m.CodigoProyecto='GE7/AV' AND m.Comentario=c.comentario_irreparable_contrapartida"},
                };
            }

            /// <summary>
            /// Returns 2 for "EAR" (without regard to case) and 4 for any other tipo. This is the
            /// upper bound for the slot argument of reconciliarAnalitica.
            /// </summary>
            public int reconNumSlots(string tipo) { return ReconSlots(tipo).Length; }

            /// <summary>
            /// An index outside 0..count-1 returns an empty string instead of throwing.
            /// </summary>
            public string reconSlotLabel(string tipo, int slot)
            {
                string[][] slots = ReconSlots(tipo);
                return (slot >= 0 && slot < slots.Length) ? slots[slot][0] : "";
            }

            /// <summary>
            /// Conciliación interfaz-Sage: lista los apuntes previstos que no tienen movimiento en
            /// murano_AnaMovimientos ("Falta") o que lo tienen con otro importe ("Editado"),
            /// emparejando por empresa+ejercicio+periodo y la clave de cada ranura. Marca además si
            /// la fecha cae fuera de su periodo y si el periodo es de hace dos meses o más (cerrado).
            /// $mesesAtras 0 = todo; $slot -1 = todas las ranuras,
            /// <para>0..N = solo una</para>.
            /// </summary>
            public DataTable reconciliarAnalitica(int mesesAtras, string tipo, int slot = -1)
            {
                // This uses the same FechaAsiento cutoff as the other reports: it starts at the
                // first day of the month (mesesAtras - 1) months back, or there is no filter when
                // mesesAtras is 0 or less.
                string periodo = mesesAtras > 0
                    ? " AND c.FechaAsiento >= DATE_SUB(CAST(DATE_FORMAT(NOW(),'%Y-%m-01') AS DATE), INTERVAL " + (mesesAtras - 1) + " MONTH)"
                    : "";
                // The slot table is built fresh for the tipo, so slot indices here match
                // reconNumSlots and reconSlotLabel for the same tipo.
                string[][] slots = ReconSlots(tipo);

                List<string> sqls = new List<string>();
                for(int i = 0; i < slots.Length; i++)
                {
                    // A negative slot keeps every slot. A non-negative slot keeps only that index,
                    // so a value past the end leaves sqls empty.
                    if(slot >= 0 && i != slot) continue;
                    string[] s = slots[i];
                    string lugar = s[0];
                    string importeCol = s[1];
                    string comentarioCol = s[2];
                    string proyectoSql = s[3];
                    string cond = s[4];
                    // Each row is grouped per carga_analitica_sage id. HAVING keeps it when there
                    // is no matching movement (Falta), or when none of the matched amounts,
                    // rounded to 2 decimals, equals the planned amount (Editado). For example, a
                    // planned 12.50 matched by 12.40 and 12.45 is listed as Editado with EnSage
                    // "12.40,12.45". A match of 12.50 drops the row. Cerrado marks periods at
                    // least two months before the current one: in month 5, period 3 is closed and
                    // period 4 is not.
                    sqls.Add(
                        "SELECT c.Ejercicio, c.NumeroPeriodo AS Periodo, " +
                        "DATE_FORMAT(c.FechaAsiento,'%Y-%m-%d') AS Fecha, " +
                        "c.asiento_perdido AS Asiento, '" + lugar + "' AS Apunte, " +
                        proyectoSql + " AS Proyecto, c." + comentarioCol + " AS Comentario, " +
                        "ROUND(c." + importeCol + ",2) AS Previsto, " +
                        "CASE WHEN COUNT(m.AnalitPosicion)=0 THEN NULL ELSE GROUP_CONCAT(DISTINCT ROUND(m.ImporteAsiento,2)) END AS EnSage, " +
                        "CASE WHEN COUNT(m.AnalitPosicion)=0 THEN 'Falta' ELSE 'Editado' END AS Estado, " +
                        "CASE WHEN MONTH(c.FechaAsiento)<>c.NumeroPeriodo OR YEAR(c.FechaAsiento)<>c.Ejercicio THEN 'Sí' ELSE '' END AS FechaDistinta, " +
                        "CASE WHEN (c.Ejercicio*12+c.NumeroPeriodo) <= (YEAR(NOW())*12+MONTH(NOW())-2) THEN 'Sí' ELSE '' END AS Cerrado " +
                        "FROM murano.carga_analitica_sage c " +
                        "LEFT JOIN murano.murano_AnaMovimientos m " +
                        "  ON m.CodigoEmpresa=c.CodigoEmpresa AND m.Ejercicio=c.Ejercicio AND m.NumeroPeriodo=c.NumeroPeriodo AND " + cond + " " +
                        "WHERE c.estado='8'" + periodo + " " +
                        "AND IFNULL(c." + importeCol + ",0)<>0 " +
                        "GROUP BY c.id " +
                        "HAVING COUNT(m.AnalitPosicion)=0 OR SUM(ROUND(m.ImporteAsiento,2)=ROUND(c." + importeCol + ",2))=0");
                }
                // With no selected slots, an empty DataTable is returned without querying.
                if(sqls.Count == 0) return new DataTable();
                // The ORDER BY follows the last SELECT and orders the whole union by the shared
                // output column names. Within a period, 'Editado' sorts before 'Falta'.
                string q = string.Join(" UNION ALL ", sqls) +
                    " ORDER BY Ejercicio DESC, Periodo DESC, Estado, Proyecto";
                DbCommand c = ConexionDB.CreateCommand();
                c.CommandText = q;
                try
                {
                    // On failure the error is logged and an empty DataTable with no columns is
                    // returned.
                    return ConexionDB.ExecuteDataTable(c);
                }
                catch(Exception ex)
                {
                    DatosTrace.Error("reconciliarAnalitica", ex);
                    return new DataTable();
                }
            }

            /// <summary>
            /// Apunte previsto vs. movimientos REALMENTE aplicados en Sage, cotejados por
            /// empresa+ejercicio+periodo+comentario, más el proyecto si $usaProyecto y el asiento
            /// si $usaAsiento, leyendo de murano_AnaMovimientos. Solo lectura: no modifica nada.
            /// </summary>
            public DataTable getCotejoApunteSage(int empresa, int ejercicio, int periodo, string proyecto, string comentario, long asiento, bool usaAsiento, bool usaProyecto)
            {
                // Every double quote is removed from the comment and the project before they are
                // bound, so a value that contained quotes is compared without them.
                string c = (comentario ?? "").Replace("\"", "");
                string p = (proyecto ?? "").Replace("\"", "");
                // empresa, ejercicio and periodo are integers and are placed directly in the SQL
                // text, while the comment is bound as a parameter.
                string where = "CodigoEmpresa=" + empresa + " AND Ejercicio=" + ejercicio + " AND NumeroPeriodo=" + periodo
                             + " AND Comentario=@comentario";
                if(usaProyecto)
                {
                    where += " AND CodigoProyecto=@proyecto";
                }
                // When usaAsiento is false the asiento argument is ignored, and the lookup can
                // return movements from any entry of that period.
                if(usaAsiento)
                {
                    where += " AND Asiento=" + asiento;
                }
                DbCommand d = ConexionDB.CreateCommand();
                d.CommandText = "SELECT Asiento, CodigoProyecto, Comentario, ImporteAsiento, DATE_FORMAT(FechaAsiento,'%Y-%m-%d') AS FechaAsiento, AnalitPosicion " +
                    "FROM murano.murano_AnaMovimientos " +
                    "WHERE " + where + " ORDER BY Asiento";
                // @proyecto is added only when usaProyecto is true, which matches the placeholder
                // being present in the WHERE clause.
                ConexionDB.addParameter("@comentario", c, DbType.String, ref d);
                if(usaProyecto)
                {
                    ConexionDB.addParameter("@proyecto", p, DbType.String, ref d);
                }
                try
                {
                    // Returns the matching movements in asiento order. On failure the error is
                    // logged and an empty DataTable is returned.
                    return ConexionDB.ExecuteDataTable(d);
                }
                catch(Exception ex)
                {
                    DatosTrace.Error("getCotejoApunteSage", ex);
                    return new DataTable();
                }
            }

            /// <summary>
            /// Lista de apuntes de carga_analitica_sage con importe y sq pero sin ningún movimiento
            /// en murano_AnaMovimientos que les case. Cada fila trae la clave
            /// (empresa/ejercicio/periodo/asiento/proyecto/comentario), el Apunte al que pertenece
            /// y la columna donde se guarda su UID, para poder casarlos a mano.
            /// PERDIDAS: 4 apuntes (perdido/averiado en asiento y en contrapartida, proyecto GE7/PERD
            ///           o GE7/AV). EAR: 2 apuntes de granel (origen y contrapartida). $mesesAtras 0 = todo.
            /// </summary>
            public DataTable getApuntesFaltantes(int mesesAtras, string tipo)
            {
                // This uses the same FechaAsiento cutoff as the other reports: it starts at the
                // first day of the month (mesesAtras - 1) months back, or there is no filter when
                // mesesAtras is 0 or less.
                string periodo = mesesAtras > 0
                    ? " AND c.FechaAsiento >= DATE_SUB(CAST(DATE_FORMAT(NOW(),'%Y-%m-01') AS DATE), INTERVAL " + (mesesAtras - 1) + " MONTH)"
                    : "";
                // Each slot has eight entries: label, amount column, comment column, project
                // expression, join condition, sq column, UID column, and a flag. The flag is "1"
                // when the join condition includes m.Asiento and "0" for the two bulk slots that
                // do not. Any tipo other than "EAR", compared without regard to case, gets the
                // four PERDIDAS slots.
                string[][] slots = string.Equals(tipo, "EAR", StringComparison.OrdinalIgnoreCase)
                    ? new string[][] {
                        //                Apunte            Importe                     Comentario
                        new string[] {"Granel origen",    "importe_salida_granel",                  "comentario_salida_granel",                  "c.CodigoProyecto", "m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_salida_granel",  "sq_asiento_salida_granel",     "id_sage_salida_granel",           "0"},
                        new string[] {"Granel contrap.",  "importe_contrapartida_salida_granel",   "comentario_contrapartida_salida_granel",    "''", "m.Comentario=c.comentario_contrapartida_salida_granel", "sq_contrapartida_salida_granel", "id_sage_salida_granel_contrapartida", "0"}
                    }
                    : new string[][] {
                        new string[] {"Perdido asiento",  "importe_analitico_perdido_asiento",      "comentario_perdido_asiento",                "c.CodigoProyecto",  "m.Asiento=c.asiento_perdido AND m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_perdido_asiento",   "sq_asiento_perdido",          "id_sage_perdido_asiento",          "1"},
                        new string[] {"Perdido contrap.", "importe_analitico_perdido_contrapartida","comentario_perdido_contrapartida",          "'GE7/PERD'",          "m.Asiento=c.asiento_perdido AND m.CodigoProyecto='GE7/PERD' AND m.Comentario=c.comentario_perdido_contrapartida","sq_contrapartida_perdido", "id_sage_perdido_contrapartida", "1"},
                        new string[] {"Averiado asiento", "importe_analitico_irreparable_asiento",  "comentario_irreparable_asiento",            "c.CodigoProyecto",  "m.Asiento=c.asiento_perdido AND m.CodigoProyecto=c.CodigoProyecto AND m.Comentario=c.comentario_irreparable_asiento", "sq_asiento_averiado",       "id_sage_irreparable_asiento",      "1"},
                        new string[] {"Averiado contrap.","importe_analitico_irreparable_contrapartida","comentario_irreparable_contrapartida",  "'GE7/AV'",            "m.Asiento=c.asiento_perdido AND m.CodigoProyecto='GE7/AV' AND m.Comentario=c.comentario_irreparable_contrapartida","sq_contrapartida_averiado","id_sage_irreparable_contrapartida","1"}
                    };

                // One SELECT per slot, all with the same output columns so they can be combined
                // with UNION ALL.
                List<string> sqls = new List<string>();
                foreach(string[] s in slots)
                {
                    string apunte = s[0];
                    string importeCol = s[1];
                    string comentarioCol = s[2];
                    string proyectoSql = s[3];
                    string cond = s[4];
                    string sqCol = s[5];
                    string idSageCol = s[6];
                    // UsaAsiento is returned as a literal 1 or 0 so that a later exact lookup
                    // knows whether to filter by asiento, as getCotejoApunteSage and
                    // getApunteLogInfo do.
                    string usaAsiento = s[7];
                    // A slot is listed only when its amount is non-zero, its sq is not empty, and
                    // the LEFT JOIN found no movement at all (COUNT = 0). Slots matched with a
                    // different amount are not listed. The IdSageCol values returned are all names
                    // in actualizarUidApunte's allowed list.
                    sqls.Add(
                        "SELECT c.id AS id, '" + apunte + "' AS Apunte, " +
                        "c." + sqCol + " AS Sq, " +
                        "'" + idSageCol + "' AS IdSageCol, c.CodigoEmpresa AS CodigoEmpresa, c.Ejercicio AS Ejercicio, " +
                        "c.NumeroPeriodo AS Periodo, c.asiento_perdido AS Asiento, " +
                        proyectoSql + " AS Proyecto, c." + comentarioCol + " AS Comentario, " +
                        usaAsiento + " AS UsaAsiento " +
                        "FROM murano.carga_analitica_sage c " +
                        "LEFT JOIN murano.murano_AnaMovimientos m " +
                        "  ON m.CodigoEmpresa=c.CodigoEmpresa AND m.Ejercicio=c.Ejercicio AND m.NumeroPeriodo=c.NumeroPeriodo AND " + cond + " " +
                        "WHERE c.estado='8'" + periodo + " " +
                        "AND IFNULL(c." + importeCol + ",0)<>0 " +
                        "AND IFNULL(c." + sqCol + ",'')<>'' " +
                        "GROUP BY c.id HAVING COUNT(m.AnalitPosicion)=0");
                }
                // Rows from all slots are sorted together, newest period first and then by
                // asiento. Unlike reconciliarAnalitica, errors here also come back as an empty
                // table.
                string q = string.Join(" UNION ALL ", sqls) +
                    " ORDER BY Ejercicio DESC, Periodo DESC, Asiento";
                DbCommand c = ConexionDB.CreateCommand();
                c.CommandText = q;
                try
                {
                    return ConexionDB.ExecuteDataTable(c);
                }
                catch(Exception ex)
                {
                    DatosTrace.Error("getApuntesFaltantes", ex);
                    return new DataTable();
                }
            }

            /// <summary>
            /// Guarda un UID (posición) como CASADO MANUAL en la columna UID analítica del apunte
            /// en carga_analitica_sage. $idSageCol se valida contra una lista fija (anti-inyección).
            /// </summary>
            public int actualizarUidApunte(long id, string idSageCol, string uid)
            {
                // Only these six UID column names can be written. Each one is placed directly in
                // the SQL text, so the list is the only control over which column is updated.
                string[] permitidas = new string[] {
                    "id_sage_perdido_asiento", "id_sage_perdido_contrapartida",
                    "id_sage_irreparable_asiento", "id_sage_irreparable_contrapartida",
                    "id_sage_salida_granel", "id_sage_salida_granel_contrapartida"
                };
                // The comparison is exact and case-sensitive. A name that is not allowed throws
                // ArgumentException before any command is created.
                if(Array.IndexOf(permitidas, idSageCol) < 0)
                    throw new ArgumentException("Columna UID no permitida: " + idSageCol);
                DbCommand c = ConexionDB.CreateCommand();
                // id is a long and is placed directly in the SQL text, while the UID value is
                // bound as a parameter.
                c.CommandText = "UPDATE murano.carga_analitica_sage SET " + idSageCol + " = @uid WHERE id = " + id.ToString();
                ConexionDB.addParameter("@uid", (uid ?? "").Replace("\"", ""), DbType.String, ref c);
                // Returns the count reported by ExecuteNonQuery. Exceptions from the database are
                // not caught here and reach the caller.
                return ConexionDB.ExecuteNonQuery(c, false);
            }

            // Columnas de carga_analitica_sage de cada apunte analítico: [sq, UID, importe previsto,
            // comentario, usaAsiento].
            private static string[] ApunteCols(string apunte)
            {
                // The labels match those in ReconSlots and getApuntesFaltantes exactly, including
                // case and the trailing dots, so an Apunte value from those reports can be passed
                // in directly.
                switch(apunte)
                {
                    case "Perdido asiento":     return new string[] { "sq_asiento_perdido",          "id_sage_perdido_asiento",          "importe_analitico_perdido_asiento",      "comentario_perdido_asiento",                "1" };
                    case "Perdido contrap.":    return new string[] { "sq_contrapartida_perdido",    "id_sage_perdido_contrapartida",    "importe_analitico_perdido_contrapartida","comentario_perdido_contrapartida",          "1" };
                    case "Averiado asiento":    return new string[] { "sq_asiento_averiado",         "id_sage_irreparable_asiento",      "importe_analitico_irreparable_asiento",  "comentario_irreparable_asiento",            "1" };
                    case "Averiado contrap.":   return new string[] { "sq_contrapartida_averiado",   "id_sage_irreparable_contrapartida","importe_analitico_irreparable_contrapartida","comentario_irreparable_contrapartida",  "1" };
                    case "Granel origen":       return new string[] { "sq_asiento_salida_granel",    "id_sage_salida_granel",            "importe_salida_granel",                  "comentario_salida_granel",                  "0" };
                    case "Granel contrap.":     return new string[] { "sq_contrapartida_salida_granel","id_sage_salida_granel_contrapartida","importe_contrapartida_salida_granel","comentario_contrapartida_salida_granel","0" };
                    // An unknown label returns null, and callers are expected to check for it.
                    default: return null;
                }
            }

            /// <summary>
            /// Localiza en carga_analitica_sage la fila de un [Apunte] por ejercicio, periodo,
            /// comentario y, si el apunte lo usa, asiento; devuelve su sq, las columnas de UID e
            /// importe y el UID actual.
            /// </summary>
            public DataTable getApunteLogInfo(int ejercicio, int periodo, long asiento, string apunte, string comentario)
            {
                // Unknown labels give an empty DataTable without running a query.
                string[] ac = ApunteCols(apunte);
                if(ac == null) return new DataTable();
                string sq = ac[0];
                string idSage = ac[1];
                string imp = ac[2];
                string comC = ac[3];
                // Only the Perdido and Averiado labels use the asiento. For the bulk labels the
                // asiento argument is ignored.
                bool usaAsiento = (ac[4] == "1");
                // Every double quote is removed from the comment before it is bound, as in
                // getCotejoApunteSage.
                string com = (comentario ?? "").Replace("\"", "");
                // The column names here come from ApunteCols, not from the caller. The filter has
                // no CodigoEmpresa or tipo, so only ejercicio, periodo, estado '8', the comment
                // and optionally the asiento narrow the search.
                string where = "Ejercicio=" + ejercicio.ToString() + " AND NumeroPeriodo=" + periodo.ToString()
                             + " AND estado='8' AND " + comC + "=@comentario";
                if(usaAsiento) where += " AND asiento_perdido=" + asiento.ToString();
                DbCommand c = ConexionDB.CreateCommand();
                // IdSageCol and ImporteCol are returned as literal column names from the allowed
                // lists in resolverPrevaleceSage, and UidActual is the value currently stored in
                // that UID column. LIMIT 1 caps the result at one row.
                c.CommandText = "SELECT id, " + sq + " AS Sq, '" + idSage + "' AS IdSageCol, '" + imp + "' AS ImporteCol, "
                              + idSage + " AS UidActual FROM murano.carga_analitica_sage WHERE " + where + " LIMIT 1";
                ConexionDB.addParameter("@comentario", com, DbType.String, ref c);
                try
                {
                    return ConexionDB.ExecuteDataTable(c);
                }
                catch(Exception ex)
                {
                    DatosTrace.Error("getApunteLogInfo", ex);
                    return new DataTable();
                }
            }

            /// <summary>
            /// Casado manual PREVALECE SAGE: el apunte vive en Sage y se enlaza su UID Y se escribe su
            /// IMPORTE REAL de Sage en carga_analitica_sage, para que el cotejo con Sage quede
            /// exacto. Guarda el UID en id_sage_* y el importe leído en importe_* correspondiente.
            /// Validado igual que actualizarUidApunte.
            /// </summary>
            public int resolverPrevaleceSage(long id, string idSageCol, string importeCol, string uid, decimal importeSage)
            {
                // The two lists run in parallel, slot by slot, but each argument is checked only
                // on its own. Nothing requires idSageCol and importeCol to come from the same
                // slot.
                string[] uids = new string[] {
                    "id_sage_perdido_asiento", "id_sage_perdido_contrapartida",
                    "id_sage_irreparable_asiento", "id_sage_irreparable_contrapartida",
                    "id_sage_salida_granel", "id_sage_salida_granel_contrapartida"
                };
                string[] imps = new string[] {
                    "importe_analitico_perdido_asiento", "importe_analitico_perdido_contrapartida",
                    "importe_analitico_irreparable_asiento", "importe_analitico_irreparable_contrapartida",
                    "importe_salida_granel", "importe_contrapartida_salida_granel"
                };
                // Both names are checked before any command is built. A name that is not allowed
                // throws ArgumentException, and nothing is written.
                if(Array.IndexOf(uids, idSageCol) < 0)
                    throw new ArgumentException("Columna UID no permitida: " + idSageCol);
                if(Array.IndexOf(imps, importeCol) < 0)
                    throw new ArgumentException("Columna importe no permitida: " + importeCol);
                // Invariant culture always gives a dot as the decimal separator. For example,
                // 1234.5m becomes "1234.5"; a culture that uses a comma would give "1234,5", which
                // SQL would read differently.
                string impStr = importeSage.ToString(System.Globalization.CultureInfo.InvariantCulture);
                DbCommand c = ConexionDB.CreateCommand();
                // The UID and the amount are written in one UPDATE, so the row either gets both
                // values or neither. The amount is placed in the SQL text and the UID is bound as
                // a parameter.
                c.CommandText = "UPDATE murano.carga_analitica_sage SET " + idSageCol + "=@uid, " + importeCol + "=" + impStr + " WHERE id = " + id.ToString();
                ConexionDB.addParameter("@uid", (uid ?? "").Replace("\"", ""), DbType.String, ref c);
                // Returns the count reported by ExecuteNonQuery. Database errors are not caught
                // and reach the caller.
                return ConexionDB.ExecuteNonQuery(c, false);
            }
        }
}
