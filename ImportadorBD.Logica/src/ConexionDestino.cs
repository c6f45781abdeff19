/*
 * Holds one data-layer destination connection, created by Conectar, and forwards queries and a
 * table-existence check to it; the query methods use it without a null check, so Conectar must
 * come first.
 */
namespace ImportadorBD.Logica
{
    public class ConexionDestino
    {
        private ImportadorBD.Datos.ConexionDestino conexion;

        public ConexionDestino()
        {
            this.conexion = null;
        }

        public ImportadorBD.Datos.ConexionDestino Conexion { get { return conexion; } }

        public void Conectar(string cadena)
        {
            // Each call replaces the current connection without disconnecting the previous one.
            this.conexion = new Datos.ConexionDestino(cadena);
        }

        public void Desconectar()
        {
            // Safe to call before Conectar: it does nothing then.
            if (this.conexion != null)
                this.conexion.Desconectar();
        }

        public int ExecuteNonQuery(string query, bool inTransaction = false)
        {
            return conexion.ExecuteNonQuery(query, inTransaction);
        }

        public object ExecuteScalar(string procedure)
        {
            return conexion.ExecuteScalar(procedure, false);
        }

        public bool ExisteTablaDestinoVolcado(string esquema, string tabla)
        {
            return conexion.ExisteTablaDestinoVolcado(esquema, tabla);
        }
    }
}
