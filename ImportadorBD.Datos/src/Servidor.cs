/*
 * Maps one row of servidores to an object that inserts, updates, deletes and loads itself through
 * a ConexionDB. The password is never stored as given: Add and Update wrap it in AES_ENCRYPT with
 * a key derived by SHA2 at 224 bits, and GetBy reverses it with AES_DECRYPT and a conversion to
 * UTF-8. All three must use the same key expression, or stored passwords can't be read back. Each
 * database call traces any caught exception and returns a bool.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;

namespace ImportadorBD.Datos
{
    public class Servidor
    {
        #region Definición de Atributos
        private int? id;
        private string nombre;
        private string ip;
        private int puerto;
        private string usuario;
        private string password;
        /// <summary>
        /// host_name has no property: it is set only by the full constructor and by GetBy, and it
        /// is written by Add and Update.
        /// </summary>
        private string host_name;
        private ConexionDB conexion;
        #endregion

        public Servidor(ConexionDB oConexion)
        {
            this.conexion = oConexion;
        }

        public Servidor(ConexionDB oConexion, int? iId, string sIp, string sNombre, int iPort, string sUser, string sPassword, string sHost_name)
        {
            this.conexion = oConexion;
            this.Id = iId;
            this.Ip = sIp;
            this.Nombre = sNombre;
            this.Puerto = iPort;
            this.Usuario = sUser;
            this.Password = sPassword;
            this.host_name = sHost_name;
        }

        #region Métodos Públicos
        public int? Id
        {
            set { id = value; }
            get { return id; }
        }

        public string Ip
        {
            set { ip = value; }
            get { return ip; }
        }

        public string Nombre
        {
            set { nombre = value; }
            get { return nombre; }
        }

        public int Puerto
        {
            set { puerto = value; }
            get { return puerto; }
        }

        public string Usuario
        {
            set { usuario = value; }
            get { return usuario; }
        }

        public string Password
        {
            set { password = value; }
            get { return password; }
        }

        /// <summary>
        /// Puerto, and Id when present, are integers concatenated into the SQL as digits; the
        /// strings go in as parameters, with null turned into an empty string. The server-generated
        /// id is not read back into Id.
        /// </summary>
        public bool Add()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id == null)
            {
                command.CommandText = "INSERT INTO servidores (ip, nombre, puerto, usuario, password, host_name) VALUES(@ip, @nombre, " + Puerto.ToString() + ", @usuario, AES_ENCRYPT(@password, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)), @host_name)";
            }
            else
            {
                command.CommandText = "INSERT INTO servidores (id_servidor, ip, nombre, puerto, usuario, password, host_name) VALUES(" + Id.ToString() + ", @ip, @nombre, " + Puerto.ToString() + ", @usuario, AES_ENCRYPT(@password, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)), @host_name)";
            }
            ConexionDB.addParameter("@ip", Ip ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@nombre", Nombre ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@usuario", Usuario ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@password", Password ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@host_name", host_name ?? string.Empty, DbType.String, ref command);

            int? result = null;
            try
            {
                result = conexion.ExecuteNonQuery(command, false);
            }
            catch (Exception e)
            {
                DatosTrace.Error(e.Message, e);
            }

            // A caught exception leaves result null, so both a failure and no inserted row give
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
        /// Without oldID, the row whose key is Id is overwritten; with oldID, row oldID is
        /// rewritten and its key becomes Id. If Id is null the WHERE has no value after "=", the
        /// server rejects the statement, and the traced error gives false. The password is
        /// encrypted again on every update, so Password must hold the plain text, as GetBy leaves
        /// it.
        /// </summary>
        public bool Update(int? oldID = null)
        {
            DbCommand command = conexion.CreateCommand();
            if (oldID == null)
            {
                command.CommandText = "UPDATE servidores SET ip = @ip, nombre = @nombre, puerto = " + Puerto.ToString() + ", usuario = @usuario, password = AES_ENCRYPT(@password, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)), host_name = @host_name WHERE id_servidor = " + Id.ToString();
            }
            else
            {
                command.CommandText = "UPDATE servidores SET id_servidor = " + Id.ToString() + ", ip = @ip, nombre = @nombre, puerto = " + Puerto.ToString() + ", usuario = @usuario, password = AES_ENCRYPT(@password, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)),  host_name = @host_name WHERE id_servidor = " + oldID.ToString();
            }
            ConexionDB.addParameter("@ip", Ip ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@nombre", Nombre ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@usuario", Usuario ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@password", Password ?? string.Empty, DbType.String, ref command);
            ConexionDB.addParameter("@host_name", host_name ?? string.Empty, DbType.String, ref command);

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
        /// Returns false without running a query when Id is null.
        /// </summary>
        public bool Delete()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id != null)
            {
                command.CommandText = "DELETE FROM servidores WHERE id_servidor = " + Id;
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
            // AES_DECRYPT returns NULL when the stored data can't be decrypted with this key, and
            // CONVERT turns the binary result into UTF-8 text; a NULL ends up as an empty
            // Password.
            String sql = "SELECT s.id_servidor, s.nombre, s.ip, s.puerto, s.usuario, convert(AES_DECRYPT(s.`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) using UTF8) As password, s.host_name FROM servidores AS s";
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
                // int.Parse runs outside the try, so a NULL id or port throws FormatException to
                // the caller.
                this.Id = int.Parse(result.Rows[0]["id_servidor"].ToString());
                this.Ip = result.Rows[0]["ip"].ToString();
                this.Nombre = result.Rows[0]["nombre"].ToString();
                this.Puerto = int.Parse(result.Rows[0]["puerto"].ToString());
                this.Usuario = result.Rows[0]["usuario"].ToString();
                this.Password = result.Rows[0]["password"].ToString();
                this.host_name = result.Rows[0]["host_name"].ToString();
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
