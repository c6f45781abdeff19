using System;
using System.Data;
using System.Globalization;
using System.Linq;
using ImportadorBD.Datos;
using Xunit;

namespace ImportadorBD.Tests
{
    public class DatosAnaliticaTests
    {
        // Mes anterior (@m = su día 1) con dos albaranes de salida a granel (0001: dos movimientos
        // OBRA1 <- GE7/ALM; 0002: OBRA2, equivalente GE7/OB, <- GE7/ALM), uno sin albarán y uno de
        // hace seis meses.
        static ConexionServidor Intranet()
        {
            Entorno.Sql("DROP DATABASE IF EXISTS murano; DROP DATABASE IF EXISTS intranet; CREATE DATABASE intranet; " +
                "SET @m := CAST(DATE_FORMAT(NOW() - INTERVAL 1 MONTH, '%Y-%m-01') AS DATE); " +
                "CREATE TABLE intranet.asuntos (id_asunto INT PRIMARY KEY, asunto VARCHAR(20), id_asunto_analitico_equiv INT, id_asunto_analitico_existencias_AR INT, id_delegacion_libro_asuntos INT); " +
                "CREATE TABLE intranet.subasuntos (id_subasunto INT PRIMARY KEY, id_asunto INT, subasunto VARCHAR(20)); " +
                "CREATE TABLE intranet.delegaciones (id_delegacion INT PRIMARY KEY, cod_delegacion_compras VARCHAR(10)); " +
                "CREATE TABLE intranet.albaranes_analiticos (id_albaran_analitico INT PRIMARY KEY, cod_albaran_analitico VARCHAR(20), f_albaran DATE); " +
                "CREATE TABLE intranet.movimientos_granel (id_subasunto_cargo INT, importe_analitico_cargo DECIMAL(12,2), id_subasunto_abono INT, " +
                " importe_analitico_abono DECIMAL(12,2), fh_mov DATETIME, id_albaran_analitico INT, id_tipo_producto INT); " +
                "INSERT INTO intranet.delegaciones VALUES (1, 'D07'); " +
                "INSERT INTO intranet.asuntos VALUES (1,'OBRA1',NULL,NULL,1), (2,'OBRA2',3,NULL,1), (3,'GE7/OB',NULL,NULL,NULL), (4,'GE7/ALM',NULL,NULL,NULL); " +
                "INSERT INTO intranet.subasuntos VALUES (10,1,'s1'), (20,2,'s2'), (40,4,'alm'); " +
                "INSERT INTO intranet.albaranes_analiticos VALUES (100,'AA-0001',@m + INTERVAL 4 DAY), (200,'AA-0002',@m + INTERVAL 9 DAY), (300,'AA-0003',@m - INTERVAL 5 MONTH); " +
                "INSERT INTO intranet.movimientos_granel VALUES (10,30,40,30,@m + INTERVAL 4 DAY,100,1), (10,12.5,40,12.5,@m + INTERVAL 4 DAY,100,2), " +
                " (20,7.25,40,7.25,@m + INTERVAL 9 DAY,200,1), (10,99,40,99,@m - INTERVAL 5 MONTH,300,1), (10,5,NULL,NULL,@m + INTERVAL 1 DAY,NULL,2)");
            return Entorno.CatalogoNuevo();
        }

        static string S(object o) => Convert.ToString(o, CultureInfo.InvariantCulture);
        static string[] Col(DataTable dt, string c) => dt.Rows.Cast<DataRow>().Select(r => S(r[c])).ToArray();
        static string[] Filas(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(S))).ToArray();

        [Fact]
        public void SelectDeleteEnImportacionYConexionDelVolcado()
        {
            var cs = Intranet();
            Assert.Equal(new[] { "s1", "s2" }, Col(cs.SelectDeleteEnImportacion("SELECT subasunto FROM intranet.subasuntos WHERE id_asunto IN (1,2) ORDER BY 1"), "subasunto"));
            Assert.Empty(cs.SelectDeleteEnImportacion("DELETE FROM intranet.subasuntos WHERE id_subasunto = 10").Rows);
            Assert.Empty(cs.SelectDeleteEnImportacion("SELECT subasunto FROM intranet.subasuntos WHERE id_subasunto = 10").Rows);

            int c7 = Entorno.RegistrarOrigen(cs, "c7", "MySQL", "MariaDB Unicode", Entorno.Puerto, "db7").Id.Value;
            int c9 = Entorno.RegistrarOrigen(cs, "c9", "MySQL", "MariaDB Unicode", Entorno.Puerto, "db9").Id.Value;
            Assert.True(cs.addVolcado((int)cs.addTabla(cs.addEsquema(c7, "db7"), "t"), "d", "t7", "", false, false, null, null, null, null, null, null, 31));
            Assert.True(cs.addVolcado((int)cs.addTabla(cs.addEsquema(c9, "db9"), "t"), "d", "t9", "", false, false, null, null, null, null, null, null, 32));
            Assert.Equal(c7, cs.generar_id_conexion(31));
            Assert.Equal(c9, cs.generar_id_conexion(32));
            Assert.Equal(0, cs.generar_id_conexion(33));
        }

        [Fact]
        public void AsuntosAnaliticosEquivalenciaCandidatosEId()
        {
            var cs = Intranet();
            var todos = cs.getAsuntosEquivalencia(false, "");
            Assert.Equal(new[] { "GE7/ALM", "GE7/OB", "OBRA1", "OBRA2" }, Col(todos, "asunto"));
            Assert.Equal("GE7/OB", todos.Rows[3]["asunto_equiv"]);
            Assert.Equal(new[] { "OBRA1" }, Col(cs.getAsuntosEquivalencia(true, "OBRA"), "asunto"));
            Assert.Empty(cs.getAsuntosEquivalencia(false, "XYZ").Rows);

            Assert.Equal(new[] { "GE7/ALM", "GE7/OB" }, Col(cs.getAsuntosAnaliticosCandidatos(true, ""), "asunto"));
            Assert.Equal(new[] { "OBRA1" }, Col(cs.getAsuntosAnaliticosCandidatos(false, "OBRA"), "asunto"));
            Assert.Equal(4, cs.getIdAsunto("GE7/ALM"));
            Assert.Equal(0, cs.getIdAsunto("NADA"));

            Assert.Equal(1, cs.setAsuntoAnaliticoEquiv(1, 4, true));
            var obra1 = cs.getAsuntosEquivalencia(false, "OBRA1").Rows[0];
            Assert.Equal(("GE7/ALM", "GE7/ALM"), (obra1["asunto_equiv"], obra1["asunto_equiv_AR"]));
            Assert.Equal(0, cs.setAsuntoAnaliticoEquiv(99, 4, false));
            Assert.Equal(1, cs.setAsuntoAnaliticoEquiv(1, 0, false));
            obra1 = cs.getAsuntosEquivalencia(true, "OBRA1").Rows[0];
            Assert.Equal((DBNull.Value, "GE7/ALM"), (obra1["asunto_equiv"], obra1["asunto_equiv_AR"]));
        }

        [Fact]
        public void GranelCifrasYPlanEarDelMes()
        {
            var cs = Intranet();
            var uso = cs.getUsoAnaliticoGranel(2);
            Assert.Equal(new[] { "GE7/ALM|GE7/ALM|abono|3|49.75", "OBRA1|OBRA1|cargo|3|47.50", "OBRA2|GE7/OB|cargo|1|7.25" },
                Filas(uso));
            Assert.Equal("146.50", S(cs.getUsoAnaliticoGranel(0).Select("asunto='OBRA1'")[0]["importe"]));
            Assert.Empty(cs.getUsoAnaliticoGranel(1).Rows);
            Assert.Equal(new[] { "GE7/ALM", "GE7/OB", "OBRA1" }, Col(cs.getAnaliticosRequeridosGranel(2), "proyecto"));
            Assert.Empty(cs.getAnaliticosRequeridosGranel(1).Rows);
            Assert.Equal(new[] { "1|3|136.25|136.25", "2|2|17.50|12.50" },
                Filas(cs.getTotalesTipoProductoGranel()));

            var mes = DateTime.Today.AddMonths(-1);
            var ear = cs.generarConsultasAnalitica_EAR(500, Entorno.CadenaCentral, mes.Year, mes.Month);
            Assert.Equal(new[] { "OBRA1", "GE7/OB" }, Col(ear, "CodigoProyecto").OrderByDescending(p => p, StringComparer.Ordinal));
            Assert.Equal(new[] { "501", "502" }, Col(ear, "asiento_perdido").OrderBy(a => a, StringComparer.Ordinal));
            var a1 = ear.Select("CodigoProyecto='OBRA1'")[0];
            Assert.Equal(new[] { "GE7/ALM", "42.50", "-42.50", "Alm. Alb_granel_o 0001*GE7/ALM", "Alm. Alb_granel_c 0001*OBRA1", "D07", mes.Month.ToString(), mes.Year.ToString() },
                new[] { "asunto_orig_analitico", "importe_salida_granel", "importe_contrapartida_salida_granel", "comentario_salida_granel",
                    "comentario_contrapartida_salida_granel", "IdDelegacion", "NumeroPeriodo", "Ejercicio" }.Select(c => S(a1[c])));
            Assert.Contains("'OBRA1', '42.50', 'Alm. Alb_granel_o 0001*GE7/ALM'", a1["sq_final"].ToString());
            Assert.Contains("'GE7/ALM', '-42.50', 'Alm. Alb_granel_c 0001*OBRA1'", a1["sq_contrapartida_salida_granel"].ToString());
            Assert.Equal("Alm. Alb_granel_c 0002*GE7/OB", ear.Select("CodigoProyecto='GE7/OB'")[0]["comentario_contrapartida_salida_granel"]);
            Assert.Equal(2, cs.generarConsultasAnalitica_EAR(0, Entorno.CadenaCentral).Rows.Count);
            Assert.Empty(cs.generarConsultasAnalitica_EAR(0, Entorno.CadenaCentral, 2000, 1).Rows);

            foreach (DataRow r in ear.Rows) Assert.True(cs.insertarPlanAnalitica(r, "EAR"));
            var plan = cs.selectEjercicioPeriodoAnalitica(mes.Year, mes.Month);
            Assert.Equal(new[] { "GE7/ALM", "GE7/ALM" }, Col(plan, "proyecto_contrapartida"));
            Assert.Equal(new[] { "-42.50", "-7.25" }, Col(plan, "importe_contrapartida_salida_granel").OrderBy(s => s, StringComparer.Ordinal));
            Assert.Empty(cs.selectEjercicioPeriodoAnalitica(mes.Year, 13).Rows);
        }
    }
}
