using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ImportadorBD.Logica;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Orquestación de la carga ANALÍTICA en SAGE, mes a mes: plan persistente de asientos
    /// pendientes → asientos SAGE. LOCAL PRIMERO: el plan se guarda antes de tocar SAGE.
    /// </summary>
    public class CargaAnaliticaMotor
    {
        public const string TIPO_EAR = "EAR";
        public const string TIPO_PERDIDAS = "PERDIDAS";

        private readonly ConexionServidor cs;
        private readonly Importaciones imp;

        public CargaAnaliticaMotor(ConexionServidor conexionServidor, Importaciones importaciones)
        {
            cs = conexionServidor;
            imp = importaciones;
        }

        /// <summary>Mes anterior a hoy (valor por defecto de ejercicio/periodo).</summary>
        public static void MesAnterior(out int ejercicio, out int periodo)
        {
            DateTime m = DateTime.Today.AddMonths(-1);
            ejercicio = m.Year;
            periodo = m.Month;
        }

        // ─────────────────────────── plan ───────────────────────────

        public class Resultado
        {
            public bool Ok;
            public string Mensaje = "";
            public DataTable Faltantes;     // proyectos del plan que NO existen en SAGE (pre-check de asuntos)
            public int Asientos;
            public int Apuntes;
            public long PrimerAsiento;
        }

        /// <summary>Genera el plan pendiente del periodo a partir del cálculo analítico (EAR o pérdidas).
        /// Si el periodo ya está cargado no se genera nada; si está parcialmente cargado no se regenera.
        /// En otro caso se eliminan los pendientes anteriores y se regenera el plan con las filas del
        /// ejercicio/periodo pedido que tengan algún importe. Falla si una fila no se guarda
        /// (nunca plan incompleto hacia SAGE).</summary>
        public Resultado GenerarPlan(string tipo, int ejercicio, int periodo, Action<string> log)
        {
            cs.asegurarEsquemaAnalitica();
            DataTable est = cs.getResumenPlanAnalitica(tipo, ejercicio, periodo);
            // The summary table is read at row 0 without a count check, so it must always return
            // one row; NULL counts are read as 0 by ToInt.
            int cargados = ToInt(est.Rows[0]["cargados"]);
            int pendientes = ToInt(est.Rows[0]["pendientes"]);

            var r = new Resultado();
            // Loaded with nothing pending means the period is done; returning Ok with zero entries
            // lets callers treat a rerun as a no-op.
            if (cargados > 0 && pendientes == 0)
            {
                r.Ok = true; r.Asientos = 0;
                r.Mensaje = "Periodo " + ejercicio + "/" + periodo + " (" + tipo + ") YA CARGADO: " + cargados +
                            " asientos en estado 8. Nada que generar.";
                return r;
            }
            // A mix of loaded and pending rows is refused so that regenerating cannot delete
            // pending rows whose entries may already exist in SAGE.
            if (cargados > 0 && pendientes > 0)
            {
                r.Ok = false;
                r.Mensaje = "Periodo " + ejercicio + "/" + periodo + " (" + tipo + ") PARCIALMENTE cargado (" +
                            cargados + " ok, " + pendientes + " pendientes de una carga antigua). No se regenera " +
                            "automáticamente: usa Reconciliar/Reparar para resolverlo antes de cargar.";
                return r;
            }
            // Sin nada cargado: se limpia lo pendiente anterior y se regenera con las reglas vigentes.
            int borrados = cs.borrarPlanAnalitica(tipo, ejercicio, periodo);
            if (borrados > 0 && log != null)
                log("Plan pendiente anterior eliminado (" + borrados + " filas); se regenera con las reglas vigentes.");

            // Any type other than TIPO_EAR, not just TIPO_PERDIDAS, takes the losses query.
            DataTable tabla = tipo == TIPO_EAR
                ? cs.generarConsultasAnalitica_EAR(0, ejercicio, periodo)
                : cs.generarConsultasAnalitica(0, ejercicio, periodo);

            int asientos = 0, omitidas = 0;
            foreach (DataRow fila in tabla.Rows)
            {
                // Solo el ejercicio/periodo solicitado; las filas de otro periodo se omiten.
                if (ToInt(fila["Ejercicio"]) != ejercicio || ToInt(fila["NumeroPeriodo"]) != periodo) { omitidas++; continue; }

                // The notes are built here only to decide whether the row yields an entry; Cargar
                // rebuilds them from the stored plan row with the same rules.
                var apuntes = ConstruirApuntes(fila, tipo);
                if (apuntes.Count == 0) { omitidas++; continue; } // todo a cero: no genera asiento

                // A failed save throws instead of skipping, so the plan is never left with some
                // rows missing before SAGE is touched; rows saved earlier in this loop stay
                // stored.
                if (!cs.insertarPlanAnalitica(fila, tipo))
                    throw new InvalidOperationException(
                        "No se pudo guardar la fila del plan (proyecto " + fila["CodigoProyecto"] +
                        "). Se aborta ANTES de tocar SAGE.");
                asientos++;
            }

            r.Ok = true;
            r.Asientos = asientos;
            r.Mensaje = "Plan " + ejercicio + "/" + periodo + " (" + tipo + ") generado: " + asientos +
                        " asientos" + (omitidas > 0 ? " (" + omitidas + " filas omitidas: otro periodo o sin importes)" : "") + ".";
            return r;
        }

        /// <summary>Pre-check de asuntos: todos los proyectos del plan pendiente deben existir en
        /// SAGE. Los ausentes (o vacíos) se devuelven en Faltantes y la carga queda bloqueada.</summary>
        public Resultado PreCheckAsuntos(string tipo, int ejercicio, int periodo)
        {
            DataTable pendientes = cs.getProyectosPlanPendiente(tipo, ejercicio, periodo);
            // Comparación insensible a mayúsculas.
            DataTable proyectos = imp.getProyectosSage(1001);
            // Codes are trimmed on both sides and compared ignoring case, so " ab1" and "AB1"
            // match.
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (DataRow fila in proyectos.Rows) set.Add(fila["CodigoProyecto"].ToString().Trim());
            var faltantes = pendientes.Clone();
            foreach (DataRow fila in pendientes.Rows)
            {
                var p = (fila["proyecto"] == DBNull.Value ? "" : fila["proyecto"].ToString()).Trim();
                // A NULL or blank project counts as missing, because it could never match a SAGE
                // project.
                if (p == "" || !set.Contains(p))
                    faltantes.ImportRow(fila);
            }
            var r = new Resultado();
            r.Faltantes = faltantes;
            r.Ok = faltantes.Rows.Count == 0;
            r.Mensaje = r.Ok
                ? "Pre-check OK: todos los proyectos del plan existen en SAGE (" + pendientes.Rows.Count + " combinaciones)."
                : "Pre-check: " + faltantes.Rows.Count + " proyecto(s) del plan NO existen en SAGE. Carga BLOQUEADA hasta resolver " +
                  "(equivalente o alta en SAGE).";
            return r;
        }

        /// <summary>Carga local-first del plan pendiente. dryRun=true → ROLLBACK total (test).</summary>
        public Resultado Cargar(string tipo, int ejercicio, int periodo, bool dryRun,
                                Action<int, int> progresoSage, Action<string> log)
        {
            DataTable plan = cs.getPlanPendienteAnalitica(tipo, ejercicio, periodo);
            var r = new Resultado();
            // An empty plan is Ok, not an error, so loading an already finished period is
            // harmless.
            if (plan.Rows.Count == 0)
            {
                r.Ok = true; r.Mensaje = "No hay asientos pendientes que insertar (" + tipo + " " + ejercicio + "/" + periodo + ").";
                return r;
            }

            var lista = new List<AsientoAnaliticaPlan>();
            foreach (DataRow fila in plan.Rows)
            {
                var a = new AsientoAnaliticaPlan();
                a.IdPlan = Convert.ToInt64(fila["id"]);
                a.Ejercicio = fila["Ejercicio"].ToString();
                a.Periodo = fila["NumeroPeriodo"].ToString();
                a.Fecha = Convert.ToDateTime(fila["FechaAsiento"]).ToString("yyyy-MM-dd HH:mm:ss");
                a.Apuntes = ConstruirApuntes(fila, tipo);
                // Rows whose amounts are all zero, or that have no project, are left out and stay
                // pending, since they are never marked below.
                if (a.Apuntes.Count == 0) continue;
                lista.Add(a);
            }
            if (lista.Count == 0)
            {
                r.Ok = true;
                r.Mensaje = "Plan sin apuntes con importe; nada que insertar.";
                return r;
            }

            // Carga (dry-run = ROLLBACK total)
            long primero = imp.cargarPeriodoAnaliticaSage(lista, ejercicio, !dryRun, progresoSage);
            r.Asientos = lista.Count;
            r.PrimerAsiento = primero;

            int apuntesGenerados = 0;
            foreach (var asiento in lista)
            {
                apuntesGenerados += asiento.Apuntes.Count;
            }

            r.Apuntes = apuntesGenerados;
            if (dryRun)
            {
                r.Ok = true;
                r.Mensaje = "DRY-RUN OK (rollback): se insertarían " + lista.Count + " asientos / " +
                            apuntesGenerados + " apuntes desde el nº " + primero + ". SAGE queda INTACTO.";
                return r;
            }
            // Éxito → marcar cada fila del plan como cargada con su asiento real y los Uid de cada slot
            // (hasta 3 intentos).
            int marcados = 0, sinMarcar = 0;
            foreach (var asiento in lista)
            {
                // Each slot's Uid is read after the load, so the loaded notes must carry their Uid
                // by then; a slot with no note is stored as "".
                string uPa = UidSlot(asiento, "perdido_asiento");
                string uPc = UidSlot(asiento, "perdido_contrapartida");
                string uIa = UidSlot(asiento, "irreparable_asiento");
                string uIc = UidSlot(asiento, "irreparable_contrapartida");
                string uGr = UidSlot(asiento, "granel");
                string uGc = UidSlot(asiento, "granel_contrapartida");
                bool ok = false;
                // Up to 3 tries, 500 ms apart, so one failing row waits at most about 1.5 s.
                for (int intento = 0; intento < 3 && !ok; intento++)
                {
                    ok = cs.actualizarPlanCargado(asiento.IdPlan, asiento.AsientoAsignado,
                        uPa, uPc, uIa, uIc, uGr, uGc);
                    if (!ok) System.Threading.Thread.Sleep(500);
                }
                // Rows that cannot be marked do not stop the loop; every entry is already in SAGE,
                // so the remaining rows still need marking.
                if (ok) marcados++;
                else
                {
                    sinMarcar++;
                    if (log != null) log("AVISO: fila del plan id=" + asiento.IdPlan +
                        " no se pudo marcar como cargada (asiento " + asiento.AsientoAsignado +
                        " SÍ está en SAGE). Usar Reparar casamiento.");
                }
            }
            // Ok is false when any row stays unmarked, even though SAGE holds every entry.
            r.Ok = sinMarcar == 0;
            r.Mensaje = "CARGADO: " + lista.Count + " asientos / " +
                        apuntesGenerados + " apuntes (números " + primero + "-" + (primero + lista.Count - 1) + ")." +
                        (sinMarcar > 0 ? " AVISO: " + sinMarcar + " filas del log sin marcar (reparar casamiento)." : "");
            return r;
        }

        // ─────────────────────────── Verificación ───────────────────────────

        /// <summary>Verificación final: resumen de los apuntes SAGE del periodo y del estado del plan.</summary>
        public string Verificar(string tipo, int ejercicio, int periodo)
        {
            // The comment patterns end in % so they can be used as prefix matches to pick this
            // type's notes in SAGE.
            string[] comentarios = tipo == TIPO_EAR
                ? new[] { "Alm. Alb_granel%" }
                : new[] { "Alm. Perdido%", "Alm. Averiado%" };
            DataTable sage = imp.verificarPeriodoAnaliticaSage(ejercicio, periodo, comentarios);
            DataTable log = cs.getResumenPlanAnalitica(tipo, ejercicio, periodo);
            string sageTxt = sage.Rows.Count > 0
                ? sage.Rows[0]["apuntes"] + " apuntes, importe neto " + Convert.ToDecimal(sage.Rows[0]["importe"]).ToString("N2")
                : "(sin datos)";
            return "Verificación " + tipo + " " + ejercicio + "/" + periodo + ": SAGE = " + sageTxt +
                   "  |  log = " + log.Rows[0]["cargados"] + " asientos cargados, " + log.Rows[0]["pendientes"] + " pendientes.";
        }

        // ─────────────────────────── Construcción de apuntes ───────────────────────────

        /// <summary>Uid del apunte de un slot del asiento, o vacío si no lo hay.</summary>
        private static string UidSlot(AsientoAnaliticaPlan a, string slot)
        {
            // Returns the first note with that slot; ConstruirApuntes adds each slot at most once.
            foreach (var ap in a.Apuntes) if (ap.Slot == slot) return ap.Uid ?? "";
            return "";
        }

        /// <summary>Apuntes con importe != 0 para una fila del plan. El apunte del proyecto lleva la
        /// delegación de la fila; la contrapartida lleva la delegación "1".</summary>
        public static List<ApunteAnaliticaPlan> ConstruirApuntes(DataRow r, string tipo)
        {
            var lista = new List<ApunteAnaliticaPlan>();
            string deleg = Col(r, "IdDelegacion");
            if (tipo == TIPO_EAR)
            {
                string contraEar = Col(r, "proyecto_contrapartida");
                // Si la fila no trae la columna, respaldo:
                if (contraEar == "") contraEar = Col(r, "asunto_orig_analitico");
                Add(lista, "granel", Col(r, "CodigoProyecto"), Col(r, "importe_salida_granel"), Col(r, "comentario_salida_granel"), deleg);
                Add(lista, "granel_contrapartida", contraEar, Col(r, "importe_contrapartida_salida_granel"), Col(r, "comentario_contrapartida_salida_granel"), "1");
            }
            else
            {
                Add(lista, "perdido_asiento", Col(r, "CodigoProyecto"), Col(r, "importe_analitico_perdido_asiento"), Col(r, "comentario_perdido_asiento"), deleg);
                // Counterparts use fixed projects and branch "1", not the row's branch.
                Add(lista, "perdido_contrapartida", "GE7/PERD", Col(r, "importe_analitico_perdido_contrapartida"), Col(r, "comentario_perdido_contrapartida"), "1");
                Add(lista, "irreparable_asiento", Col(r, "CodigoProyecto"), Col(r, "importe_analitico_irreparable_asiento"), Col(r, "comentario_irreparable_asiento"), deleg);
                Add(lista, "irreparable_contrapartida", "GE7/AV", Col(r, "importe_analitico_irreparable_contrapartida"), Col(r, "comentario_irreparable_contrapartida"), "1");
            }
            return lista;
        }

        private static void Add(List<ApunteAnaliticaPlan> lista, string slot,
                                string proyecto, string importe, string comentario, string deleg)
        {
            string imp = NormImporte(importe);
            decimal d;
            // Zero, blank and unparsable amounts give no note, so a slot can silently drop out.
            if (!decimal.TryParse(imp, NumberStyles.Any, CultureInfo.InvariantCulture, out d) || d == 0) return;
            // The project is checked after the amount, so an amount with no project is also
            // dropped without notice.
            if (string.IsNullOrEmpty(proyecto)) return;
            var ap = new ApunteAnaliticaPlan();
            ap.Slot = slot;
            ap.Proyecto = proyecto.Trim();
            // Importe keeps the normalized text, not the parsed decimal, so "12,50" is stored as
            // "12.50".
            ap.Importe = imp;
            ap.Comentario = comentario;
            ap.IdDelegacion = deleg;
            lista.Add(ap);
        }

        /// <summary>
        /// Turning every comma into a point suits decimal commas but not thousands separators:
        /// "1,234.5" becomes "1.234.5" and fails to parse.
        /// </summary>
        private static string NormImporte(string s) { return (s ?? "").Trim().Replace(",", "."); }

        private static string Col(DataRow r, string c)
        {
            if (!r.Table.Columns.Contains(c) || r[c] == DBNull.Value) return "";
            // Numbers are written with the invariant culture so that NormImporte and the invariant
            // TryParse read them back under any local culture.
            if (r[c] is decimal) return ((decimal)r[c]).ToString(CultureInfo.InvariantCulture);
            if (r[c] is double) return ((double)r[c]).ToString(CultureInfo.InvariantCulture);
            return r[c].ToString();
        }

        private static int ToInt(object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            // Text that is not a whole number gives 0, so "3.0" counts as 0.
            int n; return int.TryParse(o.ToString(), out n) ? n : 0;
        }
    }
}
