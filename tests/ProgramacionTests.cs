/*
 * Checks the schedule calculation that turns a program's periodicity, start, daily window and
 * interval into the delay to its next run and the repeat period, both in milliseconds. Runs fall
 * on a fixed grid anchored at the start date. A monthly period and any delay that does not fit in
 * an int come back as -1.
 */
using System;
using ImportadorBD.Logica;
using Xunit;

namespace ImportadorBD.Tests
{
    public class ProgramacionTests
    {
        private static bool Calcular(int idPer, string inicio, string desde, string hasta, int? intervalo, string ahora, out int startDue, out int period)
        {
            // Null window bounds stay null, so periodicities without a window can be tested.
            return ImportadorProgramacion.CalcularTimerPrograma(1, idPer, DateTime.Parse(inicio), desde == null ? null : TimeSpan.Parse(desde),
                hasta == null ? null : TimeSpan.Parse(hasta), intervalo, DateTime.Parse(ahora), out startDue, out period);
        }

        // 2024-03-13 es miércoles; 2024-01-01, lunes.
        [Theory]
        [InlineData(1, "2024-01-01 00:00", "08:00", "18:00", 30, "2024-03-13 07:00", 3600000, 1800000)]    // intradiaria, antes de la ventana
        [InlineData(1, "2024-01-01 00:00", "08:00", "18:00", 30, "2024-03-13 10:10", 1200000, 1800000)]    // dentro: siguiente punto de la rejilla
        [InlineData(1, "2024-01-01 00:00", "08:00", "18:00", 30, "2024-03-13 19:00", 46800000, 1800000)]   // después: primera de mañana
        [InlineData(2, "2024-01-01 09:15", null, null, null, "2024-03-13 10:00", 83700000, 86400000)]        // diaria: mañana a su hora
        [InlineData(3, "2024-01-01 09:00", null, null, null, "2024-03-13 10:00", 428400000, 604800000)]      // semanal: el lunes
        [InlineData(4, "2024-01-31 08:00", null, null, null, "2024-02-10 10:00", 1634400000, -1)]            // mensual: último día de febrero
        [InlineData(4, "2024-01-10 09:00", null, null, null, "2024-03-13 10:00", -1, -1)]                    // 28 días no caben en un int de ms
        public void CalculaLaProximaEjecucionSobreLaRejillaFija(int idPer, string inicio, string desde, string hasta, int? intervalo, string ahora, int startDue, int period)
        {
            // Example: with a 08:00–18:00 window every 30 minutes, 10:10 gives the 10:30 slot, 20
            // minutes or 1200000 ms. A monthly run from 31 January lands on 29 February 2024
            // 08:00, 454 hours after 10 February 10:00, or 1634400000 ms. Delays beyond
            // int.MaxValue, about 24.8 days, give -1.
            Assert.True(Calcular(idPer, inicio, desde, hasta, intervalo, ahora, out int s, out int p));
            Assert.Equal((startDue, period), (s, p));
        }

        [Fact]
        public void NoProgramaPeriodicidadDesconocidaNiIntradiariaSinIntervalo()
        {
            Assert.False(Calcular(5, "2024-01-01 09:00", null, null, null, "2024-03-13 10:00", out _, out _));
            // Periodicity 5 is not handled, and an intraday program with interval 0 has no grid,
            // so both return false.
            Assert.False(Calcular(1, "2024-01-01 09:00", "08:00", "18:00", 0, "2024-03-13 10:00", out _, out _));
        }
    }
}
