/*
 * Maps one row of the drivers table to an object that can insert, update, delete and load itself
 * through a ConexionDB. Each driver points to a DriverTipo by id: Add and Update read
 * DriverTipo.Id, and GetBy loads the linked DriverTipo with a second query. Every database call
 * catches and traces its exception and reports the outcome as a bool, true only when at least one
 * row was affected or exactly one row was found.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ImportadorBD.Datos
{
    public class Driver
    {
        #region Definición de Atributos
        /// <summary>
        /// Nullable so that an object without an id can be inserted and get its key from the
        /// server.
        /// </summary>
        private int? id;
        private DriverTipo driver_tipo;
        private string driver;
        /// <summary>
        /// All commands are created from this connection, and GetBy passes it to the DriverTipo it
        /// creates.
        /// </summary>
        private ConexionDB conexion;
        #endregion

        public Driver(ConexionDB oConexion)
        {
            this.conexion = oConexion;
        }

        public Driver(ConexionDB oConexion, int? iId, DriverTipo oDriverTipo, string sDriver)
        {
            this.conexion = oConexion;
            this.Id = iId;
            this.DriverTipo = oDriverTipo;
            this.DriverString = sDriver;
        }

        #region Métodos Públicos
        public int? Id
        {
            set { id = value; }
            get { return id; }
        }

        public DriverTipo DriverTipo
        {
            set { driver_tipo = value; }
            get { return driver_tipo; }
        }

        public string DriverString
        {
            set { driver = value; }
            get { return driver; }
        }

        /// <summary>
        /// DriverTipo must be set: its Id is read outside the try, so a null DriverTipo throws
        /// NullReferenceException to the caller instead of returning false. The server-generated id
        /// is not read back, so Id stays null after an insert without an id.
        /// </summary>
        public bool Add()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id == null)
            {
                // Autoincremental: no se envía el id, lo genera el servidor
                command.CommandText = "INSERT INTO drivers (id_driver_tipo, driver) VALUES(@id_driver_tipo, @driver_string)";
            }
            else
            {
                // Id provisto: se inserta explícitamente
                command.CommandText = "INSERT INTO drivers (id_driver, id_driver_tipo, driver) VALUES(@id_driver, @id_driver_tipo, @driver_string)";
                // Added only in this branch, because only this SQL names @id_driver.
                DbParameter parametroId = command.CreateParameter();
                parametroId.DbType = DbType.UInt32;
                parametroId.ParameterName = "@id_driver";
                parametroId.Value = Id.ToString();
                command.Parameters.Add(parametroId);
            }

            DbParameter paramDriverTipo = command.CreateParameter();
            paramDriverTipo.DbType = DbType.UInt32;
            paramDriverTipo.ParameterName = "@id_driver_tipo";
            paramDriverTipo.Value = this.DriverTipo.Id.ToString();
            command.Parameters.Add(paramDriverTipo);

            DbParameter paramDriverString = command.CreateParameter();
            paramDriverString.DbType = DbType.String;
            paramDriverString.ParameterName = "@driver_string";
            paramDriverString.Value = this.DriverString;
            command.Parameters.Add(paramDriverString);

            int? result = null;

            try
            {
                result = conexion.ExecuteNonQuery(command, false);
            }
            catch (Exception e)
            {
                DatosTrace.Error(e.Message, e);
            }

            // A caught exception leaves result null, so both a failure and zero affected rows give
            // false.
            if (result != null && result > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Without oldID, the row whose key is Id gets the new type and text. With oldID the key
        /// itself changes: for example, Id = 7 and oldID = 5 rewrites row 5 so that it becomes row
        /// 7. Returns false when no row matched or the statement failed.
        /// </summary>
        public bool Update(int? oldID = null)
        {
            DbCommand command = conexion.CreateCommand();
            if (oldID == null)
            {
                command.CommandText = "UPDATE drivers SET id_driver_tipo = @id_driver_tipo, driver = @driver_string WHERE id_driver = @id_driver";
            }
            else
            {
                command.CommandText = "UPDATE drivers SET id_driver = @id_driver, id_driver_tipo = @id_driver_tipo, driver = @driver_string WHERE id_driver = @old_id_driver";
                DbParameter paramOldIdDriver = command.CreateParameter();
                paramOldIdDriver.DbType = DbType.UInt32;
                paramOldIdDriver.ParameterName = "@old_id_driver";
                paramOldIdDriver.Value = oldID.ToString();
                command.Parameters.Add(paramOldIdDriver);
            }

            // @id_driver is needed in both branches: it is the WHERE key in the first and the new
            // key value in the second.
            DbParameter paramIdDriver = command.CreateParameter();
            paramIdDriver.DbType = DbType.UInt32;
            paramIdDriver.ParameterName = "@id_driver";
            paramIdDriver.Value = this.Id.ToString();
            command.Parameters.Add(paramIdDriver);

            DbParameter paramDriverTipo = command.CreateParameter();
            paramDriverTipo.DbType = DbType.UInt32;
            paramDriverTipo.ParameterName = "@id_driver_tipo";
            paramDriverTipo.Value = this.DriverTipo.Id.ToString();
            command.Parameters.Add(paramDriverTipo);

            DbParameter paramDriverString = command.CreateParameter();
            paramDriverString.DbType = DbType.String;
            paramDriverString.ParameterName = "@driver_string";
            paramDriverString.Value = this.DriverString;
            command.Parameters.Add(paramDriverString);

            int? result = null;
            try
            {
                result = conexion.ExecuteNonQuery(command, false);
            }
            catch (Exception e)
            {
                DatosTrace.Error(e.Message, e);
            }

            if (result != null && result > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false without touching the database when Id is null; otherwise Id, an int, is
        /// concatenated into the SQL as its digits.
        /// </summary>
        public bool Delete()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id != null)
            {
                command.CommandText = "DELETE FROM drivers WHERE id_driver = " + Id;
            }
            else
            {
                return false;
            }

            int? result = null;
            try
            {
                result = conexion.ExecuteNonQuery(command, false);
            }
            catch (Exception e)
            {
                DatosTrace.Error(e.Message, e);
            }

            if (result != null && result > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool GetBy(string key, object value)
        {
            DbCommand cmd = conexion.CreateCommand();
            String sql = "SELECT * FROM drivers";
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

            // Zero or several matching rows give false and leave the object unchanged.
            if (result != null && result.Rows.Count == 1)
            {
                // int.Parse runs outside the try, so a NULL or non-numeric id throws
                // FormatException to the caller.
                this.Id = int.Parse(result.Rows[0]["id_driver"].ToString());
                this.DriverString = result.Rows[0]["driver"].ToString();
                this.DriverTipo = new DriverTipo(conexion);
                // The type lookup's result is not checked, so true only means the drivers row was
                // found; if the type is missing, DriverTipo keeps its default values.
                this.DriverTipo.GetBy("id_driver_tipo", int.Parse(result.Rows[0]["id_driver_tipo"].ToString()));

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
