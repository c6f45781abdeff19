/*
 * Loads one row of drivers_tipos into a DriverTipo, whose Id is what Driver stores and sends as
 * its type. The quoting strings are plain properties filled by the full constructor or by GetBy.
 * GetBy succeeds only on exactly one matching row and otherwise leaves the object unchanged.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ImportadorBD.Datos
{
    public class DriverTipo
    {
        #region Definición de Atributos
        private int id;
        private string tipo;
        private string quoting_char_open;
        private string quoting_char_close;
        private ConexionDB conexion;
        #endregion

        public DriverTipo(ConexionDB oConexion)
        {
            this.conexion = oConexion;
        }

        public DriverTipo(ConexionDB oConexion, int iId, string sTipo, string sQuotingCharOpen, string sQuotingCharClose)
        {
            this.conexion = oConexion;
            this.Id = iId;
            this.Tipo = sTipo;
            this.QuotingCharOpen = sQuotingCharOpen;
            this.QuotingCharClose = sQuotingCharClose;
        }

        #region Métodos Públicos
        public int Id
        {
            set { id = value; }
            get { return id; }
        }

        public string Tipo
        {
            set { tipo = value; }
            get { return tipo; }
        }

        public string QuotingCharOpen
        {
            set { quoting_char_open = value; }
            get { return quoting_char_open; }
        }

        public string QuotingCharClose
        {
            set { quoting_char_close = value; }
            get { return quoting_char_close; }
        }

        /// <summary>
        /// The table is aliased dt, so key may be given bare or as dt.column. Without key or value
        /// the whole table is read, and the lookup only succeeds if that table holds a single row.
        /// </summary>
        public bool GetBy(string key, object value)
        {
            DbCommand cmd = conexion.CreateCommand();
            String sql = "SELECT * FROM drivers_tipos AS dt";
            if (key != null && value != null)
            {
                sql += " WHERE " + key + " = @valor";
                DbParameter paramValor = cmd.CreateParameter();
                paramValor.ParameterName = "@valor";
                paramValor.Value = value;
                cmd.Parameters.Add(paramValor);
            }
            cmd.CommandText = sql;

            DataTable result = null;
            try
            {
                result = conexion.ExecuteDataTable(cmd);
            }
            catch (Exception e)
            {
                DatosTrace.Error(e.Message, e);
            }

            if (result != null && result.Rows.Count == 1)
            {
                // Every column named here must exist in the result, or the DataRow indexer throws
                // outside the try. NULL quoting characters become "" through ToString.
                this.Id = int.Parse(result.Rows[0]["id_driver_tipo"].ToString());
                this.Tipo = result.Rows[0]["driver_tipo"].ToString();
                this.QuotingCharOpen = result.Rows[0]["quoting_char_open"].ToString();
                this.QuotingCharClose = result.Rows[0]["quoting_char_close"].ToString();
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
