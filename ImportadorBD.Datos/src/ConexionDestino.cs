/*
 * Runs plain SQL text, stored procedures and a table-existence check against a ConexionDB built
 * from the destination connection string. Every method builds its command from
 * ConexionDB.CreateCommand, so all of them share that one connection until Desconectar.
 */
using ImportadorBD.Datos;
using System;
using System.Data;
using System.Data.Common;

namespace ImportadorBD.Datos
{
    public class ConexionDestino
    {
        public ConexionDB ConexionDB;

        public ConexionDestino(string cadena)
        {
            this.ConexionDB = new ConexionDB(cadena);
        }

        public void Desconectar()
        {
            ConexionDB.Desconectar();
        }

        /// <summary>
        /// inTransaction is passed on to ConexionDB, which decides how the command joins a
        /// transaction; the affected-row count is returned as ConexionDB gives it.
        /// </summary>
        public int ExecuteNonQuery(string query, bool inTransaction = false)
        {
            DbCommand command = ConexionDB.CreateCommand();
            command.CommandText = query;
            return ConexionDB.ExecuteNonQuery(command, inTransaction);
        }

        /// <summary>
        /// inTransaction is not passed on: like every command of ConexionDB, the call joins the
        /// open transaction, if there is one.
        /// </summary>
        public object ExecuteScalar(string procedure, bool inTransaction = false)
        {
            DbCommand command = ConexionDB.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = procedure;
            return ConexionDB.ExecuteScalar(command);
        }

        /// <summary>
        /// Looks the table up in information_schema.tables with bound parameters, and any matching
        /// row counts as existing. HasRows is read before the reader is closed. Exceptions from
        /// ExecuteReader propagate.
        /// </summary>
        public bool ExisteTablaDestinoVolcado(string esquema, string tabla)
        {
            var existe = false;
            DbCommand command = ConexionDB.CreateCommand();
            string sql = "SELECT table_name\n" +
                "FROM information_schema.tables \n" +
                "WHERE table_schema = @esquema \n" +
                "AND table_name = @tabla";
            command.CommandText = sql;
            ImportadorBD.Datos.ConexionDB.addParameter("@esquema", esquema, DbType.String, ref command);
            ImportadorBD.Datos.ConexionDB.addParameter("@tabla", tabla, DbType.String, ref command);
            DbDataReader dr = ConexionDB.ExecuteReader(command);
            existe = dr.HasRows;
            dr.Close();
            return existe;
        }
    }
}
