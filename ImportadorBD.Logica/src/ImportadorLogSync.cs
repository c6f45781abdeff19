using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ImportadorBD.Logica
{
    /// <summary>
    /// Sincroniza cada <see cref="ServicioConfig.LogSyncMinutes"/> los WARN/ERROR de los ficheros locales
    /// <c>servicio_yyyyMMdd.log</c> (de ayer y de hoy) con <c>log_errores_servicio</c>. Recupera las líneas que el sink
    /// directo no pudo enviar (central caído, proceso muerto con el job en vuelo): una línea ya enviada en directo
    /// tiene el mismo <see cref="CalcularHash"/> y el INSERT IGNORE la descarta.
    /// </summary>
    public class ImportadorLogSync : IDisposable
    {
        /// <summary>Cabecera de <c>ImportadorLogger.BuildLine</c>: fecha, [nivel], [hilo] y mensaje.</summary>
        private static readonly Regex Cabecera = new Regex(@"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) \[(\w+)\] \[(\d+)\] ");
        private static readonly Regex InicioEntrada = new Regex(@"(?m)^(?=\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} \[\w+\] \[\d+\] )");

        private readonly object _lock = new object();
        /// <summary>Bytes ya enviados de cada fichero; sólo avanza si todas sus entradas se insertaron.</summary>
        private readonly Dictionary<string, long> posiciones = new Dictionary<string, long>();
        private volatile ConexionServidor conexionServidor;
        private Timer timer;

        public void Iniciar(ConexionServidor conexion)
        {
            try
            {
                if (!ServicioConfig.LogSyncEnabled || conexion == null)
                    return;

                conexionServidor = conexion;
                // Primera pasada ya (lo que quedó sin enviar antes de conectar) y luego cada LogSyncMinutes.
                timer = new Timer(SincronizarCallback, null, TimeSpan.Zero, TimeSpan.FromMinutes(ServicioConfig.LogSyncMinutes));
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("No se pudo iniciar la sincronización del log: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // No espera a una pasada en curso: ésta deja de enviar al ver la conexión a null.
            var t = timer;
            timer = null;
            conexionServidor = null;
            if (t != null)
                t.Dispose();
        }

        /// <summary>Huella estable (SHA-256 hex) de la línea formateada: igual en todos los procesos y máquinas.</summary>
        public static string CalcularHash(string linea)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(linea ?? "")));
        }

        private void SincronizarCallback(object state)
        {
            // Una pasada lenta no se solapa con la siguiente.
            if (!Monitor.TryEnter(_lock))
                return;
            try
            {
                var conexion = conexionServidor;
                if (conexion == null)
                    return;

                var hoy = DateTime.Now.Date;
                var ficheros = new List<string>();
                foreach (var dia in new[] { hoy.AddDays(-1), hoy })
                    ficheros.Add(Path.Combine(ServicioConfig.LogDirectory ?? "", "servicio_" + dia.ToString("yyyyMMdd") + ".log"));

                foreach (var clave in new List<string>(posiciones.Keys))
                    if (!ficheros.Contains(clave))
                        posiciones.Remove(clave);

                foreach (var fichero in ficheros)
                    SincronizarFichero(conexion, fichero);
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("Error sincronizando el log con el servidor central: " + ex.Message);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        private void SincronizarFichero(ConexionServidor conexion, string fichero)
        {
            if (!File.Exists(fichero))
                return;

            long posicion;
            posiciones.TryGetValue(fichero, out posicion);
            byte[] datos;
            // El logger sigue escribiendo en el fichero: se lee compartido.
            using (var fs = new FileStream(fichero, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length <= posicion)
                    return;
                fs.Seek(posicion, SeekOrigin.Begin);
                datos = new byte[fs.Length - posicion];
                int leidos = 0, n;
                while (leidos < datos.Length && (n = fs.Read(datos, leidos, datos.Length - leidos)) > 0)
                    leidos += n;
                if (leidos < datos.Length)
                    Array.Resize(ref datos, leidos);
            }

            // Sólo hasta el último salto de línea: cada entrada se escribe entera y acaba en él.
            int fin = Array.LastIndexOf(datos, (byte)'\n');
            if (fin < 0)
                return;
            string texto = Encoding.UTF8.GetString(datos, 0, fin + 1).TrimStart('\uFEFF');
            string archivo = Path.GetFileName(fichero);

            foreach (var entrada in InicioEntrada.Split(texto))
            {
                var linea = entrada.EndsWith(Environment.NewLine) ? entrada.Substring(0, entrada.Length - Environment.NewLine.Length) : entrada;
                var m = Cabecera.Match(linea);
                if (!m.Success || (m.Groups[2].Value != "WARN" && m.Groups[2].Value != "ERROR"))
                    continue;

                // Primera línea = mensaje; el resto (si lo hay) = la excepción que BuildLine añade debajo.
                var cuerpo = linea.Substring(m.Length);
                int salto = cuerpo.IndexOf(Environment.NewLine, StringComparison.Ordinal);
                var mensaje = salto < 0 ? cuerpo : cuerpo.Substring(0, salto);
                var excepcion = salto < 0 ? null : cuerpo.Substring(salto + Environment.NewLine.Length);
                var fhEvento = DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

                // Versión null: la línea puede venir de una versión anterior del servicio.
                if (conexionServidor == null || !conexion.InsertarLogErrorServicio(Environment.MachineName, m.Groups[2].Value, mensaje, excepcion,
                        int.Parse(m.Groups[3].Value), archivo, CalcularHash(linea), fhEvento, null))
                    return;   // central no accesible (o sync detenida): se reintenta entero en la próxima pasada
            }

            posiciones[fichero] = posicion + fin + 1;
        }
    }
}
