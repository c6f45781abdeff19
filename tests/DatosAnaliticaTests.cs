/*
 * Checks two facade queries. SelectDeleteEnImportacion runs SELECT or DELETE text against the
 * intranet tables, and generar_id_conexion resolves a volcado id back to its origin connection.
 */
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
        // Intranet de prueba con tres subasuntos.
        static ConexionServidor Intranet()
        {
            Entorno.Sql("DROP DATABASE IF EXISTS intranet; CREATE DATABASE intranet; " +
                "CREATE TABLE intranet.subasuntos (id_subasunto INT PRIMARY KEY, id_asunto INT, subasunto VARCHAR(20)); " +
                "INSERT INTO intranet.subasuntos VALUES (10,1,'s1'), (20,2,'s2'), (40,4,'alm')");
            return Entorno.CatalogoNuevo();
        }

        static string[] Col(DataTable dt, string c) => dt.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[c], CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void SelectDeleteEnImportacionYConexionDelVolcado()
        {
            var cs = Intranet();
            Assert.Equal(new[] { "s1", "s2" }, Col(cs.SelectDeleteEnImportacion("SELECT subasunto FROM intranet.subasuntos WHERE id_asunto IN (1,2) ORDER BY 1"), "subasunto"));
            // A DELETE returns an empty table, and the next SELECT shows the row is gone.
            Assert.Empty(cs.SelectDeleteEnImportacion("DELETE FROM intranet.subasuntos WHERE id_subasunto = 10").Rows);
            Assert.Empty(cs.SelectDeleteEnImportacion("SELECT subasunto FROM intranet.subasuntos WHERE id_subasunto = 10").Rows);

            int c7 = Entorno.RegistrarOrigen(cs, "c7", "MySQL", "MariaDB Unicode", Entorno.Puerto, "db7").Id.Value;
            int c9 = Entorno.RegistrarOrigen(cs, "c9", "MySQL", "MariaDB Unicode", Entorno.Puerto, "db9").Id.Value;
            // The last argument is the volcado id that generar_id_conexion looks up afterwards.
            Assert.True(cs.addVolcado((int)cs.addTabla(cs.addEsquema(c7, "db7"), "t"), "d", "t7", "", false, false, null, null, null, null, null, null, 31));
            Assert.True(cs.addVolcado((int)cs.addTabla(cs.addEsquema(c9, "db9"), "t"), "d", "t9", "", false, false, null, null, null, null, null, null, 32));
            Assert.Equal(c7, cs.generar_id_conexion(31));
            Assert.Equal(c9, cs.generar_id_conexion(32));
            // An unknown volcado id gives 0.
            Assert.Equal(0, cs.generar_id_conexion(33));
        }
    }
}
