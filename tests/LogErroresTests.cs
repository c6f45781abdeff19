using System;
using System.Data;
using System.Linq;
using Xunit;

namespace ImportadorBD.Tests
{
    public class LogErroresTests
    {
        [Fact]
        public void VisorFiltraAgrupaLimitaYBorraPorAmbito()
        {
            var cs = Entorno.CatalogoNuevo();
            var t = new DateTime(2025, 1, 10, 8, 0, 0);
            cs.InsertarLogErrorServicio("h1", "ERROR", "fallo de red", "SocketException: timeout", 1, "directo", "a1", t);
            cs.InsertarLogErrorServicio("h1", "ERROR", "fallo de red", null, 1, "directo", "a2", t.AddMinutes(5));
            cs.InsertarLogErrorServicio("h2", "WARN", "lento", null, 2, "servicio_20250110.log", "a3", t.AddMinutes(1));
            cs.InsertarLogErrorServicio("h2", "ERROR", "disco lleno", null, 2, "directo", "a4", t.AddMinutes(2));

            Assert.Equal(new[] { "h1", "h2" }, cs.getHostsLog().Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            var todas = cs.getLogErrores("TODOS", "", false, 100, null);
            // Newest first: 08:05, 08:02, 08:01, 08:00.
            Assert.Equal(new[] { "fallo de red", "disco lleno", "lento", "fallo de red" }, todas.Rows.Cast<DataRow>().Select(r => r["Mensaje"].ToString()));
            Assert.Equal(3, cs.getLogErrores("ERROR", null, false, 100, "").Rows.Count);
            Assert.Equal("disco lleno", cs.getLogErrores("ERROR", null, false, 100, "h2").Rows.Cast<DataRow>().Single()["Mensaje"]);
            // The text filter also searches the detail, and only the first entry has one.
            Assert.Equal(t, cs.getLogErrores(null, "Socket", false, 100, null).Rows.Cast<DataRow>().Single()["Fecha"]);
            Assert.Equal(2, cs.getLogErrores(null, "red", false, 100, null).Rows.Count);
            Assert.Empty(cs.getLogErrores("WARN", "", false, 100, "h1").Rows);
            Assert.Equal(2, cs.getLogErrores("", "", false, 2, "").Rows.Count);

            var grupos = cs.getLogErrores("ERROR", "", true, 100, "TODOS");
            Assert.Equal(new[] { "fallo de red", "disco lleno" }, grupos.Rows.Cast<DataRow>().Select(r => r["Mensaje"].ToString()));
            // The two fallo de red errors from h1 merge into one group carrying their count and
            // latest time, 08:05.
            Assert.Equal(2L, Convert.ToInt64(grupos.Rows[0]["Veces"]));
            Assert.Equal(t.AddMinutes(5), grupos.Rows[0]["Última vez"]);
            Assert.Single(cs.getLogErrores("ERROR", "", true, 1, null).Rows);

            Assert.Equal(0, cs.borrarLogErrores("WARN", "h1"));
            // Deletion returns the number of rows removed. Once h1 has no entries left, it drops
            // out of the host list.
            Assert.Equal(2, cs.borrarLogErrores("ERROR", "h1"));
            Assert.Equal(new[] { "h2" }, cs.getHostsLog().Rows.Cast<DataRow>().Select(r => r[0].ToString()));
            Assert.Equal(2, cs.borrarLogErrores("TODOS", null));
            Assert.Empty(cs.getHostsLog().Rows);
        }
    }
}
