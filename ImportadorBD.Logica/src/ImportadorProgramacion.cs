using System;
using System.Threading;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Cálculo del timer de un programa según su periodicidad (1 intradiaria, 2 diaria, 3 semanal, 4 mensual).
    /// La próxima ejecución se busca sobre la rejilla fija del programa, nunca «ahora + periodo»: los timers se
    /// rehacen en cada recarga y así no se desplazan.
    /// </summary>
    public static class ImportadorProgramacion
    {
        /// <summary>Milisegundos hasta la próxima ejecución (<paramref name="startDue"/>) y entre ejecuciones
        /// (<paramref name="period"/>), para <c>new Timer</c>. Lo que no cabe en un int de ms (mensual) queda en
        /// <see cref="Timeout.Infinite"/>: la recarga periódica lo vuelve a calcular. False si no se puede programar.</summary>
        public static bool CalcularTimerPrograma(int id_programa, int idPer, DateTime fhInicio, TimeSpan? horaDesde,
            TimeSpan? horaHasta, int? intervalo, DateTime ahora, out int startDue, out int period)
        {
            startDue = Timeout.Infinite;
            period = Timeout.Infinite;
            DateTime proxima;

            switch (idPer)
            {
                case 1:   // cada 'intervalo' minutos entre horaDesde y horaHasta, todos los días
                    if (!intervalo.HasValue || intervalo.Value <= 0)
                    {
                        ImportadorLogger.Warning("Programa " + id_programa + " omitido: periodicidad intradiaria sin intervalo.");
                        return false;
                    }
                    var paso = TimeSpan.FromMinutes(intervalo.Value);
                    var desde = ahora.Date + (horaDesde ?? TimeSpan.Zero);
                    var hasta = ahora.Date + (horaHasta ?? TimeSpan.FromDays(1));
                    proxima = desde;
                    if (ahora > desde)
                        proxima = desde.AddTicks(((ahora - desde).Ticks + paso.Ticks - 1) / paso.Ticks * paso.Ticks);
                    if (proxima > hasta)   // ventana de hoy acabada → primera de mañana
                        proxima = desde.AddDays(1);
                    period = Ms(paso);
                    break;
                case 2:   // diaria a la hora de fh_inicio
                    proxima = ahora.Date + fhInicio.TimeOfDay;
                    if (proxima < ahora)
                        proxima = proxima.AddDays(1);
                    period = Ms(TimeSpan.FromDays(1));
                    break;
                case 3:   // semanal el día de la semana y hora de fh_inicio
                    proxima = ahora.Date.AddDays(((int)fhInicio.DayOfWeek - (int)ahora.DayOfWeek + 7) % 7) + fhInicio.TimeOfDay;
                    if (proxima < ahora)
                        proxima = proxima.AddDays(7);
                    period = Ms(TimeSpan.FromDays(7));
                    break;
                case 4:   // mensual el día y hora de fh_inicio (último día del mes si éste es más corto)
                    proxima = DiaDelMes(ahora.Year, ahora.Month, fhInicio);
                    if (proxima < ahora)
                    {
                        var siguiente = ahora.AddMonths(1);
                        proxima = DiaDelMes(siguiente.Year, siguiente.Month, fhInicio);
                    }
                    break;   // 30 días no caben en un int de ms: period queda Infinite y la recarga lo reprograma
                default:
                    ImportadorLogger.Warning("Programa " + id_programa + " omitido: periodicidad desconocida (" + idPer + ").");
                    return false;
            }

            startDue = Ms(proxima - ahora);
            return true;
        }

        private static DateTime DiaDelMes(int anio, int mes, DateTime fhInicio)
        {
            return new DateTime(anio, mes, Math.Min(fhInicio.Day, DateTime.DaysInMonth(anio, mes))) + fhInicio.TimeOfDay;
        }

        /// <summary>Milisegundos en int; lo que no cabe es <see cref="Timeout.Infinite"/>.</summary>
        private static int Ms(TimeSpan t)
        {
            double ms = t.TotalMilliseconds;
            if (ms < 0) return 0;
            return ms > int.MaxValue ? Timeout.Infinite : (int)ms;
        }
    }
}
