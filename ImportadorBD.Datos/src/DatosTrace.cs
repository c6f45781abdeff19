using System;

namespace ImportadorBD.Datos
{
    /// <summary>
    /// Hook de diagnostico enganchable desde la app.
    /// Cada <c>catch</c> de la capa de datos le pasa el mensaje y la excepcion:
    ///   ImportadorBD.Datos.DatosTrace.ErrorHandler = (msg, ex) => Trace.Error(msg, ex);
    /// Sin suscriptor no se hace nada.
    /// </summary>
    public static class DatosTrace
    {
        public static Action<string, Exception> ErrorHandler;

        public static void Error(string message, Exception ex = null)
        {
            // The delegate is copied into a local first, so a concurrent unsubscribe between the
            // null check and the call cannot cause a null invocation.
            var h = ErrorHandler;
            if (h != null)
            {
                // A throwing subscriber is swallowed so that logging can never turn a handled
                // data-layer error into a new exception.
                try { h(message, ex); } catch { }
                return;
            }
        }
    }
}
