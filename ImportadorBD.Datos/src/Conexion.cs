/*
 * Stores a source-to-destination connection record in the conexiones table and builds the
 * connection strings that come from it. Every query runs on the ConexionDB passed to the
 * constructor. The CRUD methods log failures through DatosTrace and return false. Parameter values
 * live in conexiones_parametros_valores, one row per connection and parameter. AddParametro
 * encrypts some values in SQL, and the string builders decrypt values named PASSWORD or PWD. The
 * ODBC and native builders describe the source and getCadenaConexionDestino the destination
 * server; each needs Id set, or it returns an empty string or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Data.Common;
using System.Net;

namespace ImportadorBD.Datos
{
    public class Conexion
    {
        #region "declarar variables"
        private int? id;
        private string nombre;
        private Servidor servidor;
        private Driver driver;
        /// <summary>
        /// Catalog database handle shared by every query here, including the Servidor and Driver
        /// objects that GetById creates; it is never the source or destination connection these
        /// strings describe.
        /// </summary>
        private ConexionDB conexion;
        #endregion

        public Conexion(ConexionDB oConexion)
        {
            conexion = oConexion;
        }

        /// <summary>
        /// No query runs here. Add and Update read Servidor.Id and Driver.Id while building SQL,
        /// before their try blocks, so both objects must be set or those calls throw instead of
        /// returning false.
        /// </summary>
        public Conexion(ConexionDB oConexion, int? iId, string sNombre, Servidor oServidor, Driver oDriver)
        {
            conexion = oConexion;

            Id = iId;
            Nombre = sNombre;
            Servidor = oServidor;
            Driver = oDriver;
        }
        #region "propiedades"

        public int? Id { get => id; set => id = value; }
        public string Nombre { get => nombre; set => nombre = value; }
        public Servidor Servidor { get => servidor; set => servidor = value; }
        public Driver Driver { get => driver; set => driver = value; }
        #endregion

        /// <summary>
        /// The parameter is created by the command itself, so it matches whatever provider
        /// ConexionDB's command uses; DbType is set explicitly instead of being inferred from
        /// Value.
        /// </summary>
        private static void addParameter(string nombreParametro, object valor, DbType tipo, ref DbCommand command)
        {
            DbParameter parametro = command.CreateParameter();
            parametro.DbType = tipo;
            parametro.ParameterName = nombreParametro;
            parametro.Value = valor;
            command.Parameters.Add(parametro);
        }

        #region "CRUD"
        /// <summary>
        /// When Id is null the table assigns the key, otherwise Id is written as given. The call
        /// returns true only when at least one row is reported affected; an exception is logged and
        /// gives false. Id is not refreshed with a generated key.
        /// </summary>
        public bool Add()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id == null) // sino trae ID, el ID es autonumerico
            {
                command.CommandText = "INSERT INTO conexiones" +
                    " (nombre, id_servidor_destino, id_driver)" +
                    " VALUES(@nombre, " + Servidor.Id + ", " + Driver.Id + ")";
            }
            else // el ID es manual
            {
                command.CommandText = "INSERT INTO conexiones" +
                    " (id_conexion, nombre, id_servidor_destino, id_driver)" +
                    " VALUES(" + Id + ", @nombre, " + Servidor.Id + ", " + Driver.Id + ")";
            }
            // A null Nombre is stored as an empty string, so this insert never writes NULL into
            // nombre.
            addParameter("@nombre", Nombre ?? "", DbType.String, ref command);
            int? iResultado = null;
            try
            {
                iResultado = conexion.ExecuteNonQuery(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (iResultado != null && iResultado > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// With oldID null the row with key Id is updated in place. With oldID given, the row found
        /// by oldID also has its key changed to Id: for example, Update(7) with Id 9 moves row 7 to
        /// key 9. No matching row gives false, as does a logged failure.
        /// </summary>
        public bool Update(int? oldID = null)
        {
            DbCommand command = conexion.CreateCommand();
            if (oldID == null)
            {
                command.CommandText = "UPDATE conexiones SET" +
                    " nombre = @nombre," +
                    " id_servidor_destino = " + Servidor.Id + "," +
                    " id_driver = " + Driver.Id +
                    " WHERE id_conexion = " + Id;
            }
            else
            {
                command.CommandText = "UPDATE conexiones SET" +
                    " id_conexion = " + Id + "," +
                    " nombre = @nombre," +
                    " id_servidor_destino = " + Servidor.Id + "," +
                    " id_driver = " + Driver.Id +
                    " WHERE id_conexion = " + oldID;
            }
            addParameter("@nombre", Nombre ?? "", DbType.String, ref command);
            int? iResultado = null;
            try
            {
                iResultado = conexion.ExecuteNonQuery(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (iResultado != null && iResultado > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Without an Id no command is sent and false is returned at once; otherwise true only if a
        /// row was actually removed.
        /// </summary>
        public bool Delete()
        {
            DbCommand command = conexion.CreateCommand();
            if (Id != null)
            {
                command.CommandText = "DELETE FROM conexiones" +
                    " WHERE id_conexion = " + Id;
            }
            else
            {
                return false;
            }
            int? iResultado = null;
            try
            {
                iResultado = conexion.ExecuteNonQuery(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (iResultado != null && iResultado > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Fills this object only when exactly one row matches. No row, more than one row, or a
        /// logged query failure leave the fields untouched and return false. Servidor and Driver
        /// are replaced by new objects on the same ConexionDB and loaded through their own GetBy,
        /// whose result is not checked.
        /// </summary>
        public bool GetById(int id)
        {
            DbCommand command = conexion.CreateCommand();
            string source = "SELECT * FROM conexiones WHERE id_conexion = " + id;
            command.CommandText = source;

            DataTable oDataTable = null;
            try
            {
                oDataTable = conexion.ExecuteDataTable(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (oDataTable != null && oDataTable.Rows.Count == 1)
            {
                // The id columns go through ToString and Int32.Parse outside the try, so they must
                // hold numbers for the load to finish.
                Id = Int32.Parse(oDataTable.Rows[0]["id_conexion"].ToString());
                Nombre = oDataTable.Rows[0]["nombre"].ToString();
                Servidor = new Servidor(conexion);
                Servidor.GetBy("id_servidor", Int32.Parse(oDataTable.Rows[0]["id_servidor_destino"].ToString()));
                Driver = new Driver(conexion);
                Driver.GetBy("id_driver", Int32.Parse(oDataTable.Rows[0]["id_driver"].ToString()));
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Lists the parameters that apply to this connection's driver type by joining conexiones,
        /// drivers, conexiones_tipos_parametros and parametros. DISTINCT collapses repeats from
        /// several join paths. With Id null an empty DataTable without columns is returned. Query
        /// errors are not caught here.
        /// </summary>
        public DataTable GetAllParametros()
        {
            DataTable oDataTable = new DataTable();
            if (Id != null)
            {
                DbCommand command = conexion.CreateCommand();
                string source = "SELECT DISTINCT p.id_parametro, p.parametro" +
                    " FROM parametros AS p" +
                    " INNER JOIN conexiones_tipos_parametros AS ctp ON ctp.id_parametro = p.id_parametro" +
                    " INNER JOIN drivers AS d ON d.id_driver_tipo = ctp.id_driver_tipo" +
                    " INNER JOIN conexiones AS c ON c.id_driver = d.id_driver" +
                    " WHERE c.id_conexion = " + Id;
                command.CommandText = source;
                oDataTable = conexion.ExecuteDataTable(command);
            }
            return oDataTable;
        }

        /// <summary>
        /// Returns the stored value of each parameter of this connection without AES_DECRYPT, so
        /// encrypted entries come back unreadable, unlike in the string builders. An empty table is
        /// returned when Id is null.
        /// </summary>
        public DataTable GetAllParametrosValores()
        {
            DataTable oDataTable = new DataTable();
            if (Id != null)
            {
                DbCommand command = conexion.CreateCommand();
                string source = "SELECT cpv.id_parametro, convert(cpv.valor using UTF8) AS valor" +
                    " FROM conexiones_parametros_valores AS cpv" +
                    " WHERE cpv.id_conexion = " + Id;
                command.CommandText = source;
                oDataTable = conexion.ExecuteDataTable(command);
            }
            return oDataTable;
        }

        public bool AddParametro(int id_parametro, string valor)
        {
            DbCommand command = conexion.CreateCommand();

            // Los parámetros 4 y 12 son contraseñas: se guardan cifradas
            command.CommandText = "INSERT INTO conexiones_parametros_valores (" +
                " \tid_conexion," +
                " \tid_parametro," +
                " \tvalor" +
                " ) VALUES" +
                " \t(" +
                " \t\t@id_conexion," +
                " \t\t@id_parametro," +
                " \t\tIF(@id_parametro IN (4, 12), AES_ENCRYPT(@valor, SHA2('CLAVE_AES_PLACEHOLDER',224)) ,@valor)" +
                " \t) ON DUPLICATE KEY UPDATE valor = VALUES \t(valor)";

            addParameter("@id_conexion", Id, DbType.UInt32, ref command);
            addParameter("@id_parametro", id_parametro, DbType.UInt32, ref command);
            addParameter("@valor", valor, DbType.String, ref command);

            int? iResultado = null;
            try
            {
                iResultado = conexion.ExecuteNonQuery(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (iResultado != null && iResultado > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes one parameter value of this connection and returns false when nothing matched or
        /// the query failed. Id is not checked first: a null Id leaves nothing after "id_conexion
        /// =", and that statement fails and is logged.
        /// </summary>
        public bool DeleteParametro(int id_parametro)
        {
            DbCommand command = conexion.CreateCommand();
            command.CommandText = "DELETE FROM conexiones_parametros_valores" +
                " WHERE id_conexion = " + Id +
                " AND id_parametro = " + id_parametro;

            int? iResultado = null;
            try
            {
                iResultado = conexion.ExecuteNonQuery(command);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
            }

            if (iResultado != null && iResultado > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
        
        /// <summary>
        /// Combines two queries with UNION: the Driver entry, built from the drivers table and
        /// wrapped in braces, and every stored parameter, with PASSWORD or PWD values decrypted.
        /// UNION without ORDER BY does not fix the row order. Only OdbcException is caught, so
        /// other exceptions from ConexionDB reach the caller.
        /// </summary>
        public string getCadenaConexionODBC()//LA ORIGEN
        {
            string cadenaConexion = "";
            if (Id != null)
            {
                string sql = "(SELECT 'Driver' AS parametro, CONCAT('{', d.driver, '}') AS valor" +
                    " FROM conexiones AS c" +
                    " INNER JOIN drivers AS d ON c.id_driver = d.id_driver" +
                    " WHERE c.id_conexion = " + Id + ")" +
                    " UNION" +
                    " (SELECT p.parametro, IF(p.parametro IN ('PASSWORD', 'PWD'),convert(AES_DECRYPT(cpv.valor, SHA2('CLAVE_AES_PLACEHOLDER',224)) using UTF8),convert(cpv.valor using UTF8)) AS valor" +
                    " FROM conexiones_parametros_valores AS cpv" +
                    " INNER JOIN conexiones AS c ON cpv.id_conexion = c.id_conexion" +
                    " INNER JOIN parametros AS p ON cpv.id_parametro = p.id_parametro" +
                    " WHERE c.id_conexion = " + Id + ")";
                try
                {
                    DbCommand command = conexion.CreateCommand();
                    command.CommandText = sql;
                    DataTable dt = conexion.ExecuteDataTable(command);
                    string nombre_equipo = Dns.GetHostName();
                    foreach (DataRow row in dt.Rows)
                    {
                        // For connection 3 on one fixed host name, the stored SERVER value is
                        // swapped for a fixed address; every other row is copied as stored.
                        if (this.id == 3 && nombre_equipo == "equipo-pruebas.example" && row["parametro"].ToString() == "SERVER")
                        {
                            cadenaConexion += "SERVER=192.168.1.99; ";
                        }
                        else
                        {
                            // Each pair ends in ";", e.g. "Driver={X};SERVER=h;" with a
                            // trailing separator (unixODBC drivers reject a space after it).
                            // A value holding ';' goes between braces, as ODBC reads it whole.
                            string valor = row["valor"].ToString();
                            // For example, a;b}c becomes {a;b}}c}. A value that already starts
                            // with a brace is left exactly as stored.
                            if (valor.Contains(";") && !valor.StartsWith("{"))
                                valor = "{" + valor.Replace("}", "}}") + "}";
                            cadenaConexion += row["parametro"] + "=" + valor + ";";
                        }
                    }
                }
                catch (OdbcException ex)
                {
                    DatosTrace.Error(ex.Message, ex);
                }
            }
            return cadenaConexion;
        }

        /// <summary>
        /// Resuelve la cadena ADO.NET nativa de la ORIGEN (cliente conector para
        /// su motor, en vez de ODBC). Devuelve null si el proveedor es ODBC.
        /// </summary>
        public string getCadenaConexionNativa(ConectorNativo.Proveedor proveedor)
        {
            if (proveedor == ConectorNativo.Proveedor.Odbc || !Id.HasValue) return null;

            // parametro -> valor (desencriptado, como el ODBC equivalente)
            string sql = "SELECT p.parametro AS parametro," +
                " IF(p.parametro IN ('PASSWORD', 'PWD'),convert(AES_DECRYPT(cpv.valor, SHA2('CLAVE_AES_PLACEHOLDER',224)) using UTF8),convert(cpv.valor using UTF8)) AS valor" +
                " FROM conexiones_parametros_valores AS cpv" +
                " INNER JOIN conexiones AS c ON cpv.id_conexion = c.id_conexion" +
                " INNER JOIN parametros AS p ON cpv.id_parametro = p.id_parametro" +
                " WHERE c.id_conexion = " + Id;
            // Keys ignore case, so a parameter stored as Server or SERVER is found alike; if two
            // rows carry the same name, the last one read wins.
            var pv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DbCommand command = conexion.CreateCommand();
                command.CommandText = sql;
                DataTable dt = conexion.ExecuteDataTable(command);
                foreach (DataRow row in dt.Rows)
                    pv[row["parametro"].ToString()] = row["valor"].ToString();
            }
            catch (Exception ex)
            {
                // Unlike the ODBC builder, every failure here is logged and gives null rather than
                // a partial string.
                DatosTrace.Error(ex.Message, ex);
                return null;
            }

            // Los nombres de los parámetros varían según el driver dado de alta.
            string Get(params string[] keys)
            {
                // Aliases are tried in the order given, so if both SERVER and HOST are stored,
                // SERVER is used; when none is present the result is an empty string.
                foreach (var k in keys) if (pv.ContainsKey(k)) return pv[k];
                return "";
            }
            // An empty port is left out by CadenaNativa; the other values are written even when
            // empty.
            string server = Get("SERVER", "SERVERNAME", "HOST");
            string port = Get("PORT", "PORTNUMBER");
            string db = Get("DATABASE", "DBNAME", "DB");
            string uid = Get("UID", "USER", "USERNAME");
            string pwd = Get("PWD", "PASSWORD");

            // The same host-specific override as in the ODBC builder, but it runs after the alias
            // lookup, so it applies even when no server parameter was stored.
            if (this.id == 3 && Dns.GetHostName() == "equipo-pruebas.example") server = "192.168.1.99";

            // For SqlServer, CadenaNativa joins server and port with a comma: server h and port
            // 1433 give Server=h,1433. It also adds Encrypt=True.
            return ConectorNativo.CadenaNativa(proveedor, server, port, db, uid, pwd);
        }

        /// <summary>
        /// Reads the servidores row that id_servidor_destino points to and decrypts its password in
        /// SQL. Returns an empty string when Id is null, when the query fails, or when the join
        /// gives anything other than exactly one row.
        /// </summary>
        public string getCadenaConexionDestino()//EL DESTINO
        {
            string cadenaConexion = "";
            if (Id != null)
            {
                string sql = "SELECT s.id_servidor, s.nombre, s.ip, s.puerto, s.ip_pre, s.puerto_pre, s.usuario, " +
                    " convert(AES_DECRYPT(s.`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) using UTF8) As password" +
                    " FROM servidores AS s" +
                    " INNER JOIN conexiones AS c ON c.id_servidor_destino = s.id_servidor" +
                    " AND c.id_conexion = " + Id;
                DataRow infoServidor = null;
                try
                {
                    DbCommand command = conexion.CreateCommand();
                    command.CommandText = sql;
                    DataTable dt = conexion.ExecuteDataTable(command);
                    if (dt.Rows.Count == 1)
                    {
                        infoServidor = dt.Rows[0];
                    }
                }
                catch (Exception ex)
                {
                    DatosTrace.Error(ex.Message, ex);
                    return "";
                }

                if (infoServidor == null)
                    return "";

                string destIp = infoServidor["ip"].ToString();
                string destPuerto = infoServidor["puerto"].ToString();

                // ENTORNO PRE: nunca a produccion.
                // Si la ficha no tiene entorno PRE, BLOQUEO.
                if (ConexionDB.EntornoPre)
                {
                    // In PRE mode ip_pre replaces ip and is required. A null or blank ip_pre
                    // throws rather than returning, so unlike query errors this exception reaches
                    // the caller.
                    string preIp = infoServidor["ip_pre"] == DBNull.Value
                        ? "" : infoServidor["ip_pre"].ToString();
                    if (string.IsNullOrWhiteSpace(preIp))
                        throw new InvalidOperationException(
                            "Modo PRE: el servidor destino '" + infoServidor["nombre"] +
                            "' no tiene entorno PRE (ip_pre) configurado. Conexión a destino BLOQUEADA " +
                            "para no escribir en PRODUCCIÓN.");
                    destIp = preIp;
                    // puerto_pre is optional: when it is null or empty, the PRE address is paired
                    // with the production puerto.
                    if (infoServidor["puerto_pre"] != DBNull.Value &&
                        infoServidor["puerto_pre"].ToString() != "")
                        destPuerto = infoServidor["puerto_pre"].ToString();
                }

                // The string is formed by ConexionDB.getCadenaConexion from the user, the
                // decrypted password, the chosen address and port, with an empty fourth argument.
                cadenaConexion = ConexionDB.getCadenaConexion(
                    infoServidor["usuario"].ToString(),
                    infoServidor["password"].ToString(),
                    destIp,
                    "",
                    destPuerto
                    );
            }
            return cadenaConexion;
        }
    }
}
