/*
 * Runs the monthly analytic load end to end against a throwaway intranet database. Plans of type
 * PERDIDAS and EAR are generated for one month, projects are remapped through equivalents, and
 * loaded plans are matched against a copied AnaMovimientos table. Every database test rebuilds the
 * intranet tables and a fresh catalog through Intranet, so no test depends on rows left by
 * another. Dates are computed on the server relative to the previous month, so the expected
 * results hold on any day the suite runs. The last test checks the row-to-entry rules of
 * ConstruirApuntes and the load paths that never reach the origin.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using ImportadorBD.Logica;
using Xunit;

namespace ImportadorBD.Tests
{
    public class AnaliticaTests
    {
        // Fachada conectada a un catálogo nuevo y a una intranet de prueba. Mes anterior (@m = su día 1):
        // pérdidas del albarán 0001 (OBRA1: perdido 10 - 2 recuperado, averiado 4,5), 0002 (OBRA2, equivalente GE7/OB)
        // y 0004 (fechado el mes previo); granel 0001 (OBRA1 <- GE7/ALM) y 0002 (OBRA2 <- GE7/ALM), más uno sin
        // albarán. Tres meses antes (@g), su último día a las 10:00: 0003 y granel 0003 de OBRA5 (sin delegación ni equivalente).
        static ConexionServidor Intranet()
        {
            // Both databases the analytic tests write to are dropped first, so plan rows or an
            // AnaMovimientos copy from an earlier test are gone before the catalog is rebuilt. @m
            // is the first day of the previous month and @g the first day three months before it.
            // The @g rows fall on that month's last day at 10:00 and are still expected in that
            // month's plan.
            Entorno.Sql("DROP DATABASE IF EXISTS murano; DROP DATABASE IF EXISTS intranet; CREATE DATABASE intranet; " +
                "SET @m := CAST(DATE_FORMAT(NOW() - INTERVAL 1 MONTH, '%Y-%m-01') AS DATE); SET @g := @m - INTERVAL 3 MONTH; " +
                "CREATE TABLE intranet.asuntos (id_asunto INT PRIMARY KEY, asunto VARCHAR(20), id_asunto_analitico_equiv INT, id_asunto_analitico_existencias_AR INT, id_delegacion_libro_asuntos INT); " +
                "CREATE TABLE intranet.subasuntos (id_subasunto INT PRIMARY KEY, id_asunto INT, subasunto VARCHAR(20)); " +
                "CREATE TABLE intranet.delegaciones (id_delegacion INT PRIMARY KEY, cod_delegacion_compras VARCHAR(10)); " +
                "CREATE TABLE intranet.estados (id_estado INT PRIMARY KEY, estado_grupo VARCHAR(20)); " +
                "CREATE TABLE intranet.tipos_albaranes_analiticos (subasunto_imputacion VARCHAR(20), id_tipo_albaran_analitico INT); " +
                "CREATE TABLE intranet.albaranes_analiticos (id_albaran_analitico INT PRIMARY KEY, cod_albaran_analitico VARCHAR(20), f_albaran DATE); " +
                "CREATE TABLE intranet.historico_estados (id_historico_estado INT, id_producto INT, id_historico_estado_producto INT, id_estado INT, fh_cambio_estado_ini DATETIME, " +
                " id_subasunto_cargo INT, importe_analitico_cargo DECIMAL(12,2), id_albaran_analitico_cargo INT, id_subasunto_abono INT, importe_analitico_abono DECIMAL(12,2), id_albaran_analitico_abono INT); " +
                "CREATE TABLE intranet.revision_cajas_cabecera (idProducto INT, id_historico_estado INT, id_albaran_analitico INT, f_fin_rev DATETIME, id_subasunto_cargo_p INT, " +
                " importe_analitico_cargo_p DECIMAL(12,2), id_subasunto_cargo_i INT, importe_analitico_cargo_i DECIMAL(12,2)); " +
                "CREATE TABLE intranet.movimientos_granel (id_subasunto_cargo INT, importe_analitico_cargo DECIMAL(12,2), cod_empleado_cargo INT, id_subasunto_abono INT, " +
                " importe_analitico_abono DECIMAL(12,2), cod_empleado_abono INT, fh_mov DATETIME, id_albaran_analitico INT, id_tipo_producto INT); " +
                "INSERT INTO intranet.delegaciones VALUES (1,'D07'); INSERT INTO intranet.estados VALUES (1,'Perdido/Robado'), (2,'Averiado'); " +
                "INSERT INTO intranet.asuntos VALUES (1,'OBRA1',NULL,NULL,1), (2,'OBRA2',3,NULL,1), (3,'GE7/OB',NULL,NULL,NULL), (4,'GE7/ALM',NULL,NULL,NULL), (5,'OBRA5',NULL,NULL,NULL); " +
                "INSERT INTO intranet.subasuntos VALUES (10,1,'s1'), (20,2,'s2'), (40,4,'alm'), (50,5,'s5'); " +
                "INSERT INTO intranet.albaranes_analiticos VALUES (100,'AP-0001',@m + INTERVAL 4 DAY), (200,'AP-0002',@m + INTERVAL 9 DAY), (300,'AP-0003',@g + INTERVAL 2 DAY), " +
                " (400,'AP-0004',@m - INTERVAL 1 DAY), (600,'AG-0001',@m + INTERVAL 4 DAY), (700,'AG-0002',@m + INTERVAL 9 DAY), (800,'AG-0003',@g + INTERVAL 2 DAY); " +
                "INSERT INTO intranet.historico_estados VALUES (1,1,1,1,@m + INTERVAL 4 DAY,10,10,100,NULL,NULL,NULL), (2,2,1,2,@m + INTERVAL 4 DAY,10,4.5,100,NULL,NULL,NULL), " +
                " (3,1,2,3,@m + INTERVAL 6 DAY,NULL,NULL,NULL,10,2,100), (4,3,1,1,@m + INTERVAL 9 DAY,20,7.25,200,NULL,NULL,NULL), " +
                " (5,4,1,2,LAST_DAY(@g) + INTERVAL 10 HOUR,50,3,300,NULL,NULL,NULL), (6,5,1,1,@m + INTERVAL 2 DAY,10,6,400,NULL,NULL,NULL); " +
                "INSERT INTO intranet.movimientos_granel VALUES (10,30,NULL,40,30,NULL,@m + INTERVAL 4 DAY,600,1), (10,12.5,NULL,40,12.5,NULL,@m + INTERVAL 4 DAY,600,2), " +
                " (20,7.25,NULL,40,7.25,NULL,@m + INTERVAL 9 DAY,700,1), (50,5,NULL,40,5,NULL,LAST_DAY(@g) + INTERVAL 10 HOUR,800,1), (10,5,NULL,NULL,NULL,NULL,@m + INTERVAL 1 DAY,NULL,2)");
            // The catalog is rebuilt after the intranet exists, and the facade returned here
            // connects through the central connection string, not through the object CatalogoNuevo
            // returns.
            Entorno.CatalogoNuevo();
            var cs = new ConexionServidor();
            cs.Conectar(Entorno.CadenaCentral);
            return cs;
        }

        /// <summary>
        /// The invariant culture makes decimals print as "12.50", and DBNull prints as an empty
        /// string, so absent values appear as empty fields between pipes.
        /// </summary>
        static string S(object o) => Convert.ToString(o, CultureInfo.InvariantCulture);
        static string[] Col(DataTable dt, string c) => dt.Rows.Cast<DataRow>().Select(r => S(r[c])).ToArray();
        /// <summary>
        /// Joins the chosen columns of each row with "|" in the order the query returns them, so
        /// every expectation built with it also fixes the row order.
        /// </summary>
        static string[] Filas(DataTable dt, params string[] cols) => dt.Rows.Cast<DataRow>().Select(r => string.Join("|", cols.Select(c => S(r[c])))).ToArray();
        /// <summary>
        /// Reads a plan row's id so that a single row can be marked as loaded or patched.
        /// </summary>
        static long Id(DataTable plan, int fila) => Convert.ToInt64(plan.Rows[fila]["id"]);

        [Fact]
        public void GenerarPlanPerdidasYEarDelMesAnteriorYDeUnMesDado()
        {
            var cs = Intranet();
            // The second argument is left null; generating a plan only goes through the facade.
            var mot = new CargaAnaliticaMotor(cs, null);
            var log = new System.Collections.Generic.List<string>();
            // MesAnterior yields the year and month of the previous month, the same period that @m
            // points at in the fixture.
            CargaAnaliticaMotor.MesAnterior(out int ej, out int per);
            var r = mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per, log.Add);
            // Worked example for OBRA1, albarán 0001: 10 lost minus 2 recovered leaves 8.00, and
            // adding 4.50 damaged gives an ImporteAsiento of 12.50, with the damaged part booked
            // as a -4.50 counter-entry. Albarán 0004 is dated the month before, which accounts for
            // the one omitted row.
            Assert.Equal((true, 2, "Plan " + ej + "/" + per + " (PERDIDAS) generado: 2 asientos (1 filas omitidas: otro periodo o sin importes)."), (r.Ok, r.Asientos, r.Mensaje));
            // For EAR, bulk albarán 0001 moves 30 + 12.5 = 42.50 from GE7/ALM to OBRA1, and 0002
            // moves 7.25 to OBRA2, which is booked as GE7/OB. The 5.00 movement without an albarán
            // is in no entry.
            Assert.Equal(2, mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, ej, per, log.Add).Asientos);
            var plan = cs.SelectEjercicioPeriodoAnalitica(ej, per);
            // PERDIDAS rows fill only the lost and damaged columns and EAR rows only the bulk
            // columns. OBRA2 appears under its equivalent GE7/OB, and freshly generated rows carry
            // estado 1.
            Assert.Equal(new[] {
                "PERDIDAS|OBRA1||12.50|8.00|Alm. Perdido 0001*GE7/PERD|-4.50|Alm. Averiado 0001*OBRA1||||D07|1",
                "PERDIDAS|GE7/OB||7.25|7.25|Alm. Perdido 0002*GE7/PERD|0.00|||||D07|1",
                "EAR|OBRA1|GE7/ALM|42.50|||||42.50|-42.50|Alm. Alb_granel_c 0001*OBRA1|D07|1",
                "EAR|GE7/OB|GE7/ALM|7.25|||||7.25|-7.25|Alm. Alb_granel_c 0002*GE7/OB|D07|1" },
                Filas(plan, "tipo", "CodigoProyecto", "proyecto_contrapartida", "ImporteAsiento", "importe_analitico_perdido_asiento", "comentario_perdido_asiento",
                    "importe_analitico_irreparable_contrapartida", "comentario_irreparable_contrapartida", "importe_salida_granel",
                    "importe_contrapartida_salida_granel", "comentario_contrapartida_salida_granel", "IdDelegacion", "estado"));
            // MesAnterior es el periodo que toma el cálculo automático (sin ejercicio/mes).
            Assert.Equal(new[] { ej + "|" + per, ej + "|" + per }, Filas(cs.generarConsultasAnalitica_EAR(0), "Ejercicio", "NumeroPeriodo"));

            // Four months back is the month @g starts, so OBRA5's rows dated on its last day at
            // 10:00 land in this plan.
            var g = DateTime.Today.AddMonths(-4);
            Assert.Equal(1, mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, g.Year, g.Month, log.Add).Asientos);
            Assert.Equal(1, mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, g.Year, g.Month, log.Add).Asientos);
            // OBRA5 has neither a delegation nor an equivalent, so it is booked under its own
            // code.
            Assert.Equal(new[] { "PERDIDAS|OBRA5|3.00|", "EAR|OBRA5|5.00|GE7/ALM" },
                Filas(cs.SelectEjercicioPeriodoAnalitica(g.Year, g.Month), "tipo", "CodigoProyecto", "ImporteAsiento", "proyecto_contrapartida"));

            // Un mes sin movimientos no deja filas y lo dice.
            r = mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, 2000, 1, log.Add);
            // A month with no data still reports success with zero entries and writes nothing for
            // 2000/1.
            Assert.Equal((true, 0, "Plan 2000/1 (EAR) generado: 0 asientos."), (r.Ok, r.Asientos, r.Mensaje));
            Assert.Empty(cs.SelectEjercicioPeriodoAnalitica(2000, 1).Rows);
            // No generation so far found an earlier pending plan of the same type and period, so
            // nothing was logged.
            Assert.Empty(log);

            // Sin nada cargado se regenera; con parte cargada se niega; todo cargado: nada que hacer.
            Assert.Equal(2, mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per, log.Add).Asientos);
            // Regenerating a plan that is still fully pending first deletes its two old rows and
            // logs that once.
            Assert.StartsWith("Plan pendiente anterior eliminado (2 filas)", Assert.Single(log));
            plan = cs.getPlanPendienteAnalitica(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per);
            // actualizarPlanCargado marks one plan row as loaded under entry 501 and leaves the
            // UID arguments empty.
            Assert.True(cs.actualizarPlanCargado(Id(plan, 0), 501, "u1", "", "", "", "", ""));
            r = mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per, log.Add);
            // With one row loaded and one pending, regeneration is refused with Ok false instead
            // of replacing a half-loaded plan.
            Assert.False(r.Ok);
            Assert.Contains("PARCIALMENTE cargado (1 ok, 1 pendientes", r.Mensaje);
            Assert.True(cs.actualizarPlanCargado(Id(plan, 1), 502, "u2", "", "", "", "", ""));
            // Once every row is loaded, regeneration does nothing, yet still reports success with
            // zero entries.
            r = mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per, log.Add);
            Assert.Equal((true, 0), (r.Ok, r.Asientos));
            Assert.Contains("YA CARGADO: 2 asientos", r.Mensaje);
            // Loaded rows show estado 8 and keep the entry numbers passed to
            // actualizarPlanCargado.
            Assert.Equal(new[] { "8|501", "8|502" }, Filas(cs.SelectEjercicioPeriodoAnalitica(ej, per).Select("tipo='PERDIDAS'").CopyToDataTable(), "estado", "asiento_perdido"));

            // Si la consulta del plan falla, el error llega al llamador: no se da por generado.
            Entorno.Sql("DROP TABLE intranet.movimientos_granel");
            // Dropping the bulk-movement table makes the EAR query fail, and the MySqlException
            // reaches the caller instead of becoming a failed result.
            Assert.IsType<MySqlConnector.MySqlException>(Record.Exception(() => mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, ej, per, log.Add)));
        }

        [Fact]
        public void EquivalenciasDeProyectosPorLaFachada()
        {
            var cs = Intranet();
            var mot = new CargaAnaliticaMotor(cs, null);
            CargaAnaliticaMotor.MesAnterior(out int ej, out int per);
            // OBRA2 tiene GE7/OB de equivalente; OBRA1 y OBRA5 no: el plan lleva su propio código.
            Assert.Equal("GE7/OB", cs.getAsuntosEquivalencia(false, "OBRA2").Rows[0]["asunto_equiv"]);
            // With true, only matching projects that lack an equivalent are listed, so OBRA2 is
            // left out.
            Assert.Equal(new[] { "OBRA1", "OBRA5" }, Col(cs.getAsuntosEquivalencia(true, "OBRA"), "asunto"));
            // A null log callback is accepted.
            mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, ej, per, null);
            // The projects listed are the codes written in the plan, so OBRA2 shows up as GE7/OB.
            // GE7/ALM gives (abono) and the others receive (cargo), and OBRA1 has no current
            // equivalent yet.
            Assert.Equal(new[] { "GE7/ALM|abono|", "GE7/OB|cargo|", "OBRA1|cargo|" },
                Filas(cs.getProyectosPlanPendiente(CargaAnaliticaMotor.TIPO_EAR, ej, per), "proyecto", "rol", "equivalente_actual"));
            // Los analíticos que pide el granel del mes son los proyectos del plan EAR.
            Assert.Equal(new[] { "GE7/ALM", "GE7/OB", "OBRA1" }, Col(cs.getAnaliticosRequeridosGranel(2), "proyecto"));

            // Se elige GE7/OB entre los candidatos generales como equivalente de OBRA1.
            var ge = cs.getAsuntosAnaliticosCandidatos(true, "OB");
            // With true, only GE7/OB qualifies among the names containing "OB". With false, the
            // candidate list further down holds only OBRA5, the one project still without an
            // equivalent.
            Assert.Equal(new[] { "GE7/OB" }, Col(ge, "asunto"));
            // Returns the number of rows changed; the last argument false sets the ordinary
            // equivalent and true sets the existences (AR) one.
            Assert.Equal(1, cs.setAsuntoAnaliticoEquiv(cs.getIdAsunto("OBRA1"), Convert.ToInt32(ge.Rows[0]["id_asunto"]), false));
            // OBRA1 now has an equivalent, so it drops out of the list of projects lacking one.
            Assert.Equal(new[] { "OBRA5" }, Col(cs.getAsuntosEquivalencia(true, "OBRA"), "asunto"));
            Assert.Equal(new[] { "OBRA5" }, Col(cs.getAsuntosAnaliticosCandidatos(false, "OBRA"), "asunto"));
            // The pending plan reflects OBRA1's new mapping at once, without being regenerated.
            Assert.Equal("GE7/OB", cs.getProyectosPlanPendiente(CargaAnaliticaMotor.TIPO_EAR, ej, per).Select("proyecto='OBRA1'")[0]["equivalente_actual"]);
            // This is usage over the last two months. GE7/ALM gives 30 + 12.5 + 7.25 = 49.75 in
            // three movements, and OBRA1 receives 30 + 12.5 + the 5.00 without albarán = 47.50.
            // The movements on the last day of @g's month fall outside the window.
            Assert.Equal(new[] { "GE7/ALM|GE7/ALM|abono|3|49.75", "OBRA1|GE7/OB|cargo|3|47.50", "OBRA2|GE7/OB|cargo|1|7.25" },
                Filas(cs.getUsoAnaliticoGranel(2), "asunto", "analitico", "rol", "movimientos", "importe"));
            // After the mapping, regenerating writes GE7/OB for OBRA1 in both the project code and
            // the counterpart comment.
            mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, ej, per, null);
            Assert.Equal(new[] { "GE7/OB|Alm. Alb_granel_c 0001*GE7/OB", "GE7/OB|Alm. Alb_granel_c 0002*GE7/OB" },
                Filas(cs.SelectEjercicioPeriodoAnalitica(ej, per), "CodigoProyecto", "comentario_contrapartida_salida_granel"));
            // With OBRA1 mapped, only GE7/ALM and GE7/OB remain required.
            Assert.Equal(new[] { "GE7/ALM", "GE7/OB" }, Col(cs.getAnaliticosRequeridosGranel(2), "proyecto"));
            // Totales por tipo de producto = todo lo cargado en granel.
            Assert.Equal(new[] { "1|3|42.25|42.25", "2|2|17.50|12.50" }, Filas(cs.getTotalesTipoProductoGranel(), "id_tipo_producto", "movimientos", "importe_cargo", "importe_abono"));
            // A window of 0 covers every date, so the charges total 42.25 + 17.50 = 59.75,
            // matching the per-type totals.
            Assert.Equal(59.75m, cs.getUsoAnaliticoGranel(0).Select("rol='cargo'").Sum(f => Convert.ToDecimal(f["importe"])));

            // El equivalente de existencias (AR) va aparte; 0 quita el equivalente.
            Assert.Equal(1, cs.setAsuntoAnaliticoEquiv(cs.getIdAsunto("OBRA1"), 4, true));
            // Passing 0 clears the ordinary equivalent while the AR one, set just before to asunto
            // 4 (GE7/ALM), stays.
            Assert.Equal(1, cs.setAsuntoAnaliticoEquiv(cs.getIdAsunto("OBRA1"), 0, false));
            var obra1 = cs.getAsuntosEquivalencia(true, "OBRA1").Rows[0];
            Assert.Equal((DBNull.Value, "GE7/ALM"), (obra1["asunto_equiv"], obra1["asunto_equiv_AR"]));
            // An unknown project name yields id 0 rather than an exception.
            Assert.Equal(0, cs.getIdAsunto("NADA"));
        }

        [Fact]
        public void ConciliacionConLaCopiaDeSage()
        {
            var cs = Intranet();
            var mot = new CargaAnaliticaMotor(cs, null);
            CargaAnaliticaMotor.MesAnterior(out int ej, out int per);
            // El albarán 0001 sale también de OBRA5: dos contrapartidas con el mismo comentario.
            Entorno.Sql("INSERT INTO intranet.movimientos_granel VALUES (10,2,NULL,50,2,NULL,DATE_FORMAT(NOW() - INTERVAL 1 MONTH, '%Y-%m-05'),600,1)");
            mot.GenerarPlan(CargaAnaliticaMotor.TIPO_PERDIDAS, ej, per, null);
            mot.GenerarPlan(CargaAnaliticaMotor.TIPO_EAR, ej, per, null);
            var plan = cs.SelectEjercicioPeriodoAnalitica(ej, per);   // PERDIDAS: OBRA1, GE7/OB; EAR: OBRA1<-GE7/ALM, OBRA1<-OBRA5, GE7/OB
            // Ids follow the generated plan order. Indexes 0 to 3 are the two loss rows and the
            // first two EAR rows, and the GE7/OB EAR row is never marked loaded.
            long p1 = Id(plan, 0), p2 = Id(plan, 1), e1 = Id(plan, 2), e2 = Id(plan, 3);
            Assert.Equal("OBRA5", plan.Rows[3]["proyecto_contrapartida"]);
            // Cargado sin UID (p. ej. marcado a mano): el casado los busca en la copia de AnaMovimientos.
            Assert.True(cs.actualizarPlanCargado(p1, 501, "", "", "", "", "", ""));
            // Null UID arguments are accepted just like empty strings.
            Assert.True(cs.actualizarPlanCargado(p2, 502, null, null, null, null, null, null));
            Assert.True(cs.actualizarPlanCargado(e1, 503, "", "", "", "", "", ""));
            Assert.True(cs.actualizarPlanCargado(e2, 504, "", "", "", "", "", ""));
            // The copy holds entry 501 without its damaged counter-entry and with 4 instead of
            // 4.50 damaged. GE7/OB's loss is under entry 777 instead of 502, with two identical
            // counterparts (778, 779). It also has the bulk pair for 503, and only the OBRA5
            // counterpart for 504.
            Entorno.Sql("CREATE TABLE murano.murano_AnaMovimientos (CodigoEmpresa INT, Ejercicio INT, NumeroPeriodo INT, Asiento INT, CodigoProyecto VARCHAR(10), " +
                " Comentario VARCHAR(40), ImporteAsiento DECIMAL(28,2), FechaAsiento DATETIME, AnalitPosicion VARCHAR(36)); " +
                "INSERT INTO murano.murano_AnaMovimientos VALUES " +
                $"(1001,{ej},{per},501,'OBRA1','Alm. Perdido 0001*GE7/PERD',8,NOW(),'U1'), (1001,{ej},{per},501,'GE7/PERD','Alm. Perdido 0001*OBRA1',-8,NOW(),'U2'), " +
                $"(1001,{ej},{per},501,'OBRA1','Alm. Averiado 0001*GE7/AV',4,NOW(),'U3'), (1001,{ej},{per},777,'GE7/OB','Alm. Perdido 0002*GE7/PERD',7.25,NOW(),'U5'), " +
                $"(1001,{ej},{per},778,'GE7/PERD','Alm. Perdido 0002*GE7/OB',-7.25,NOW(),'U6'), (1001,{ej},{per},779,'GE7/PERD','Alm. Perdido 0002*GE7/OB',-7.25,NOW(),'U7'), " +
                $"(1001,{ej},{per},503,'OBRA1','Alm. Alb_granel_o 0001*GE7/ALM',42.5,NOW(),'U8'), (1001,{ej},{per},503,'GE7/ALM','Alm. Alb_granel_c 0001*OBRA1',-42.5,NOW(),'U10'), " +
                $"(1001,{ej},{per},504,'OBRA5','Alm. Alb_granel_c 0001*OBRA1',-2,NOW(),'U11')");

            // Estricto (asiento+proyecto+comentario), si no laxo sin asiento; con dos candidatos no casa.
            // Las contrapartidas de granel casan por su proyecto (proyecto_contrapartida).
            Assert.Equal("casar analitica (PERDIDAS, todo): 7 UID rellenados [id_sage_perdido_asiento=2  id_sage_perdido_contrapartida=1  " +
                "id_sage_irreparable_asiento=1  id_sage_irreparable_contrapartida=0  id_sage_salida_granel=1  id_sage_salida_granel_contrapartida=2]",
                cs.casarUidsAnalitica(0, CargaAnaliticaMotor.TIPO_PERDIDAS));
            Assert.Equal(new[] { "U1|U2|U3|", "U5|||" }, Filas(cs.SelectEjercicioPeriodoAnalitica(ej, per).Select("tipo='PERDIDAS'").CopyToDataTable(),
                "id_sage_perdido_asiento", "id_sage_perdido_contrapartida", "id_sage_irreparable_asiento", "id_sage_irreparable_contrapartida"));
            Assert.Equal(new[] { "U8|U10", "|U11" }, Filas(cs.SelectEjercicioPeriodoAnalitica(ej, per).Select("estado='8' AND tipo='EAR'").CopyToDataTable(),
                "id_sage_salida_granel", "id_sage_salida_granel_contrapartida"));
            // The previous call already filled everything that could be matched, so the EAR pass
            // over two months finds nothing.
            Assert.StartsWith("casar analitica (EAR, últimos 2 meses): 0 UID", cs.casarUidsAnalitica(2, CargaAnaliticaMotor.TIPO_EAR));

            // The six lines are OBRA1's four slots and GE7/OB's two, since its damaged amount is
            // 0.00. Present plus missing (3 + 3) and with plus without UID (4 + 2) each add up to
            // six.
            Assert.Equal(new[] { $"{ej}|{per}|2|6|3|3|4|2" }, Filas(cs.verificarAnaliticaResumen(0, "PERDIDAS"), "Ejercicio", "Periodo", "Asientos", "Apuntes", "En Sage", "Faltan", "Con UID", "Sin UID"));
            // Two entries, not three, because the GE7/OB EAR row was never marked loaded.
            Assert.Equal(new[] { $"{ej}|{per}|2|4|3|1|3|1" }, Filas(cs.verificarAnaliticaResumen(2, "EAR"), "Ejercicio", "Periodo", "Asientos", "Apuntes", "En Sage", "Faltan", "Con UID", "Sin UID"));

            // Slots are numbered from 0: PERDIDAS has lost entry, lost counter, damaged entry and
            // damaged counter, and EAR has origin and counter. A slot out of range gives an empty
            // label.
            Assert.Equal((4, 2, "Averiado asiento", "Granel contrap.", ""), (cs.reconNumSlots("PERDIDAS"), cs.reconNumSlots("EAR"),
                cs.reconSlotLabel("PERDIDAS", 2), cs.reconSlotLabel("EAR", 1), cs.reconSlotLabel("EAR", 2)));
            string[] rc = { "Asiento", "Apunte", "Proyecto", "Previsto", "EnSage", "Estado" };
            // Only differing lines are listed. 4.50 planned against 4.00 found is Editado, and
            // lines not found are Falta. 502's loss is Falta even though a UID was filled for it
            // loosely. The rows are sorted because the query order is not what is checked.
            Assert.Equal(new[] { "501|Averiado asiento|OBRA1|4.50|4.00|Editado", "501|Averiado contrap.|GE7/AV|-4.50||Falta",
                "502|Perdido asiento|GE7/OB|7.25||Falta", "502|Perdido contrap.|GE7/PERD|-7.25||Falta" },
                Filas(cs.reconciliarAnalitica(0, "PERDIDAS"), rc).OrderBy(f => f));
            // The third argument limits the result to one slot.
            Assert.Equal(new[] { "501|Averiado asiento|OBRA1|4.50|4.00|Editado" }, Filas(cs.reconciliarAnalitica(0, "PERDIDAS", 2), rc));
            // Over two months, only entry 504's origin line is missing; both lines of 503 are
            // found.
            Assert.Equal(new[] { "504|Granel origen|OBRA1|2.00||Falta" }, Filas(cs.reconciliarAnalitica(2, "EAR"), rc));
            // EAR has no slot 5, so nothing is returned.
            Assert.Empty(cs.reconciliarAnalitica(0, "EAR", 5).Rows);

            // Prevalece Sage: el UID y el importe real de Sage; el apunte deja de estar «Editado».
            Assert.Equal(1, cs.resolverPrevaleceSage(p1, "id_sage_irreparable_asiento", "importe_analitico_irreparable_asiento", "U3", 4.00m));
            // Resolving the edited line removes it, leaving the three missing ones.
            Assert.Equal(3, cs.reconciliarAnalitica(0, "PERDIDAS").Rows.Count);
            // Column names are checked, and "estado" as the amount column throws before anything
            // is written.
            Assert.Throws<ArgumentException>(() => cs.resolverPrevaleceSage(p1, "id_sage_irreparable_asiento", "estado", "U3", 0m));

            // Faltantes: los que llevan script (sq) y no tienen movimiento; el UID se casa a mano.
            Entorno.Sql($"UPDATE murano.carga_analitica_sage SET sq_contrapartida_averiado='INSERT 1', sq_asiento_perdido='INSERT 2' WHERE id IN ({p1},{p2})");
            // Each row names the UID column to fill by hand, and UsaAsiento comes back as 1 for
            // both.
            Assert.Equal(new[] { $"{p1}|Averiado contrap.|INSERT 1|id_sage_irreparable_contrapartida|GE7/AV|1", $"{p2}|Perdido asiento|INSERT 2|id_sage_perdido_asiento|GE7/OB|1" },
                Filas(cs.getApuntesFaltantes(0, "PERDIDAS"), "id", "Apunte", "Sq", "IdSageCol", "Proyecto", "UsaAsiento").OrderBy(f => f));
            // No EAR row has a script, so none is listed.
            Assert.Empty(cs.getApuntesFaltantes(0, "EAR").Rows);
            // The surrounding double quotes are stripped before storing, as the stored U9 shows.
            Assert.Equal(1, cs.actualizarUidApunte(p1, "id_sage_irreparable_contrapartida", "\"U9\""));
            Assert.Equal("U9", S(cs.SelectEjercicioPeriodoAnalitica(ej, per).Rows[0]["id_sage_irreparable_contrapartida"]));
            // An unknown id updates no rows.
            Assert.Equal(0, cs.actualizarUidApunte(999, "id_sage_salida_granel", "U0"));
            // Only UID columns can be written; "estado" throws.
            Assert.Throws<ArgumentException>(() => cs.actualizarUidApunte(p1, "estado", "8"));
        }

        [Fact]
        public void ReglasDeApuntesYCargaSinServidor()
        {
            // ConstruirApuntes takes a DataRow, so a hand-built table is enough and no database is
            // touched. Only the two importe_analitico_perdido columns are decimal.
            var t = new DataTable();
            foreach (var c in new[] { "CodigoProyecto", "IdDelegacion", "asunto_orig_analitico", "importe_salida_granel", "comentario_salida_granel",
                "importe_contrapartida_salida_granel", "comentario_contrapartida_salida_granel", "importe_analitico_perdido_asiento",
                "importe_analitico_perdido_contrapartida", "comentario_perdido_contrapartida", "importe_analitico_irreparable_asiento", "importe_analitico_irreparable_contrapartida" })
                t.Columns.Add(c, c.StartsWith("importe_analitico_perdido") ? typeof(decimal) : typeof(string));
            // Row 0 has a trailing space in the project, comma decimals, an unparsable "abc" and a
            // zero damaged amount. Row 1 has empty project and counterpart codes with nonzero
            // amounts.
            t.Rows.Add("OBRA1 ", "D07", "GE7/ALM", "12,50", "o", "-12.50", "c", -7.25m, 7.25m, "pc", "abc", "0");
            t.Rows.Add("", "D07", "", "3", "o", "-3", "c", 0m, 0m, "", "", "");
            // Flattens an entry to slot|project|amount|comment|delegation for comparison.
            string A(ApunteAnaliticaPlan a) => string.Join("|", a.Slot, a.Proyecto, a.Importe, a.Comentario, a.IdDelegacion);
            // EAR: contrapartida en asunto_orig_analitico (sin proyecto_contrapartida) y delegación "1"; coma decimal → punto.
            Assert.Equal(new[] { "granel|OBRA1|12.50|o|D07", "granel_contrapartida|GE7/ALM|-12.50|c|1" },
                CargaAnaliticaMotor.ConstruirApuntes(t.Rows[0], CargaAnaliticaMotor.TIPO_EAR).Select(A));
            // PERDIDAS: contrapartida fija GE7/PERD; importes 0 o ilegibles no dan apunte.
            Assert.Equal(new[] { "perdido_asiento|OBRA1|-7.25||D07", "perdido_contrapartida|GE7/PERD|7.25|pc|1" },
                CargaAnaliticaMotor.ConstruirApuntes(t.Rows[0], CargaAnaliticaMotor.TIPO_PERDIDAS).Select(A));
            // Sin proyecto ni contrapartida, el importe no da apunte.
            Assert.Empty(CargaAnaliticaMotor.ConstruirApuntes(t.Rows[1], CargaAnaliticaMotor.TIPO_EAR));

            var cs = Intranet();
            var mot = new CargaAnaliticaMotor(cs, null);   // sin origen: estas ramas no tocan SAGE
            // With nothing pending for 2000/1, Cargar returns success without any origin.
            var r = mot.Cargar(CargaAnaliticaMotor.TIPO_EAR, 2000, 1, false, null, null);
            Assert.Equal((true, "No hay asientos pendientes que insertar (EAR 2000/1)."), (r.Ok, r.Mensaje));
            // Last month's two EAR rows provide rows with the exact column layout
            // insertarPlanAnalitica expects.
            var cero = cs.generarConsultasAnalitica_EAR(0, DateTime.Today.AddMonths(-1).Year, DateTime.Today.AddMonths(-1).Month);
            // The amounts are zeroed and the rows moved to 2000/1 before insertion, so the plan
            // exists but yields no entries.
            foreach (DataRow f in cero.Rows) { f["importe_salida_granel"] = 0; f["importe_contrapartida_salida_granel"] = 0; f["Ejercicio"] = 2000; f["NumeroPeriodo"] = 1; Assert.True(cs.insertarPlanAnalitica(f, "EAR")); }
            r = mot.Cargar(CargaAnaliticaMotor.TIPO_EAR, 2000, 1, true, null, null);
            Assert.Equal((true, "Plan sin apuntes con importe; nada que insertar."), (r.Ok, r.Mensaje));
            // Stopping for lack of amounts leaves both rows pending.
            Assert.Equal(2, cs.getPlanPendienteAnalitica("EAR", 2000, 1).Rows.Count);

            // Validar una fila guarda su fh_insert (una fecha) y la deja en estado 8.
            DataRow fila = cs.getPlanPendienteAnalitica("EAR", 2000, 1).Rows[0];
            fila["fh_insert"] = new DateTime(2024, 5, 6, 7, 8, 9);
            cs.validacionAnalitica(fila);
            Assert.Equal("8|2024-05-06 07:08:09.000", S(Entorno.Valor("SELECT CONCAT(estado, '|', fh_insert) FROM murano.carga_analitica_sage WHERE id = " + fila["id"])));
        }
    }
}
