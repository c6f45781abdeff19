using System;
using System.Runtime.InteropServices;
using System.Threading;
using ImportadorBD.Logica;

namespace ImportadorBD.Servicio
{
    /// <summary>
    /// Arranque del servicio: carga App.config, configura el log, inicia el motor y lo detiene con
    /// Ctrl+C o SIGTERM.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServicioConfig.Load();
            ImportadorLogger.Configure(ServicioConfig.LogDirectory);
            using (var parar = new ManualResetEventSlim(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; parar.Set(); }))
            using (var motor = new ImportadorMotor())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; parar.Set(); };
                motor.Iniciar();
                parar.Wait();
            }
        }
    }
}
