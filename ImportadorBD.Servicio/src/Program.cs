using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using ImportadorBD.Logica;

namespace ImportadorBD.Servicio
{
    /// <summary>
    /// Arranque del servicio: carga App.config, configura el log, inicia el motor y lo detiene con
    /// Ctrl+C o SIGTERM; arrancado por el administrador de servicios de Windows (sc start), corre como
    /// servicio.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServicioConfig.Load();
            ImportadorLogger.Configure(ServicioConfig.LogDirectory);
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new ServicioWindows());
                return;
            }
            using (var parar = new ManualResetEventSlim(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; parar.Set(); }))
            using (var motor = new ImportadorMotor())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; parar.Set(); };
                motor.Iniciar();
                parar.Wait();
            }
        }

        /// <summary>El mismo motor bajo el administrador de servicios de Windows.</summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private sealed class ServicioWindows : ServiceBase
        {
            private ImportadorMotor motor;

            public ServicioWindows()
            {
                ServiceName = OperacionesWindows.ServiceNamePublic;
            }

            protected override void OnStart(string[] args)
            {
                motor = new ImportadorMotor();
                motor.Iniciar();
            }

            protected override void OnStop()
            {
                motor?.Dispose();
            }
        }
    }
}
