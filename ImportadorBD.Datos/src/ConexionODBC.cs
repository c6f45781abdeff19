/*
 * Holds one ADO.NET connection to the source, either ODBC or the native client chosen by
 * ConectorNativo. The connection is created unopened, so Conectar must run before it is used. Both
 * Conectar and Desconectar report failure as false after logging through DatosTrace.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using Npgsql;

namespace ImportadorBD.Datos
{
    public class ConexionODBC
    {
        /// <summary>
        /// Typed as the base DbConnection so callers work the same whichever provider was chosen.
        /// </summary>
        public DbConnection conexion;

        /// <summary>Conexión ODBC (proveedor por defecto).</summary>
        public ConexionODBC(string sCadena)
        {
            conexion = new OdbcConnection(sCadena);
        }

        /// <summary>
        /// Conexión con el cliente ADO.NET nativo del DBMS
        /// (SqlConnection/NpgsqlConnection); ODBC en el resto.
        /// </summary>
        public ConexionODBC(ConectorNativo.Proveedor proveedor, string sCadena)
        {
            switch (proveedor)
            {
                case ConectorNativo.Proveedor.SqlServer:
                    conexion = new SqlConnection(sCadena);
                    break;
                case ConectorNativo.Proveedor.PostgreSql:
                    conexion = new NpgsqlConnection(sCadena);
                    break;
                default:
                    conexion = new OdbcConnection(sCadena);
                    break;
            }
        }

        public bool Conectar()
        {
            try
            {
                conexion.Open();
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        public bool Desconectar()
        {
            try
            {
                conexion.Close();
                // Once the field is cleared the object cannot reconnect: a later Conectar or
                // Desconectar hits the null field and returns false after logging.
                conexion = null;
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }
    }
}
