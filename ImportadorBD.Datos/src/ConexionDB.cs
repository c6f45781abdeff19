/*
 * Wraps one MySqlConnector connection and an optional transaction behind a single lock. It also
 * offers static helpers that turn .NET values into MySQL literal text. Every public instance call
 * takes syncRoot and runs openConnection, which replaces a broken connection, pings an idle one
 * and opens a closed one. BindCommand then attaches the current connection and transaction to the
 * caller's command. The expected order is startTrans, commands, commitTrans or rollbackTrans, then
 * Desconectar. Failed statements are retried through TryReconnect only when no transaction is
 * active, and the literal builders escape text through MySQLEscape.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using ImportadorBD.Datos;
using MySqlConnector;

namespace ImportadorBD.Datos
{
    /// <summary>
    /// 
    /// Esta Clase proporciona las orientaciones necesarias para realizar la conexión con el la BD
    /// y puesta en marcha de Transaciones.
    /// 
    ///  transaccion
    ///  
    ///     apertura conexion
    ///         transaccion.startTrans();
    ///     consulta con parametros
    ///             DbCommand command = transaccion.CreateCommand();
    ///             string sql = "";
    ///             sql += "INSERT INTO home (id, homename) ";
    ///             sql += "VALUES (@id, @homename)";
    ///             DataTable tt = new DataTable();
    ///             try
    ///                {
    ///                   ConexionDB.addParameter("@id", 1, DbType.Int32, ref command);
    ///                   ConexionDB.addParameter("@homename", "Hola", DbType.String, ref command); 
    ///            
    ///                   command.CommandText = sql;
    ///                    tt = transaccion.ExecuteDataTable(command);
    ///            }
    ///            catch (Exception exp)
    ///            {
    ///                var mensajeError = exp.Message;
    ///                Console.WriteLine(mensajeError);
    ///            }
    ///         commit o rollback
    ///         transaccion.commitTrans();
    ///     cerrado de conexion.
    ///         transaccion.Desconectar();
    ///         
    /// </summary>
    public class ConexionDB
    {
        /// <summary>
        /// Vátiable Tipo Conexión.
        /// </summary>
        MySqlConnection db = null;

        /// <summary>
        /// Variable Tipo Transación
        /// </summary>
        MySqlTransaction t = null;

        /// <summary>
        /// Fixed once by the constructor, with the reset option already ensured, and reused by
        /// openConnection and TryReconnect every time a fresh MySqlConnection has to be built.
        /// </summary>
        private readonly string connectionString;
        /// <summary>
        /// Guards db and t; openConnection, PingConnection, TryReconnect and BindCommand take no
        /// lock themselves and rely on the public caller already holding this one.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Constructor de la clase de conexión.
        /// </summary>
        /// <param name="cadena">Variable con la cadena de conexión.</param>
        public ConexionDB(string cadena)
        {
            // The option is ensured before the first connection is built, so every later reconnect
            // uses the same settings.
            connectionString = EnsureConnectionOptions(cadena);
            lock (syncRoot)
            {
                db = new MySqlConnection(connectionString);
                // The connection opens eagerly, so a bad connection string or an unreachable
                // server makes the constructor itself throw.
                db.Open();
            }
        }

        /// <summary>
        /// Añade Connection Reset=false a la cadena de conexión si no lo define ya.
        /// </summary>
        private static string EnsureConnectionOptions(string cadena)
        {
            // The check is a case-insensitive substring search, so any mention of the option,
            // whatever its value, leaves the text untouched.
            if (cadena.IndexOf("Connection Reset", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // For example "server=h;uid=u" becomes "server=h;uid=u;Connection Reset=false".
                cadena += ";Connection Reset=false";
            }
            return cadena;
        }

        /// <summary>
        /// Método para finalizar conexión.
        /// </summary>
        public void Desconectar()
        {
            lock (syncRoot)
            {
                // A second call finds db null and does nothing; a later CreateCommand or Execute
                // call rebuilds the connection through openConnection's null check.
                if (db != null)
                {
                    if (t != null)
                    {
                        try
                        {
                            // A transaction that was never committed or rolled back is undone
                            // before the connection closes, and any failure here is swallowed so
                            // that the close and dispose below still run.
                            t.Rollback();
                        }
                        catch
                        {
                            // ignore rollback failures on unloaded connections
                        }
                        t = null;
                    }
                    if (db.State != ConnectionState.Closed)
                    {
                        db.Close();
                    }
                    db.Dispose();
                    // Clearing the reference is what lets openConnection tell a disconnected
                    // instance apart from one whose connection merely closed.
                    db = null;
                }
            }
        }

        /// <summary>
        /// Método estático para prepara la variable para el Insert mediante cadena Sring.
        /// </summary>
        /// <param name="value">Variable con su valor.</param>
        /// <returns></returns>
        public static string getStringParseFromType(object value)
        {
            string newValue = "";
            // The value must not be null, because GetType is called on it; database nulls arrive
            // as DBNull and become the bare word NULL.
            switch (value.GetType().Name)
            {
                case "DBNull": //Para los tipos NULL
                    newValue = "NULL";
                    break;

                case "String": //Para los tipos String

                    // Text beginning with "(SELECT" is written as it stands, without quotes or
                    // escaping, so it lands in the statement as a subquery; any other text is
                    // escaped and wrapped in double quotes.
                    if (!value.ToString().StartsWith("(SELECT"))
                        newValue = "\"" + MySQLEscape(value.ToString()) + "\"";
                    else
                        newValue = value.ToString();
                    break;

                case "UInt64": //Para los tipos Int64
                    newValue = value.ToString();
                    break;

                case "Int64": //Para los tipos Int64
                    newValue = value.ToString();
                    break;

                case "Int32": //Para los tipos Int32
                    newValue = value.ToString();
                    break;

                case "UInt32": //Para los tipos Int32
                    newValue = value.ToString();
                    break;

                case "Double": //Para los tipos Double
                    // ToString follows the current culture, so a culture with a decimal comma
                    // gives "3,5", which is turned into "3.5" here.
                    newValue = value.ToString().Replace(",", ".");
                    break;

                case "Decimal": //Para los tipos Decimal
                    newValue = value.ToString().Replace(",", ".");
                    break;

                case "Date": //Para los tipos Date
                    newValue = ((DateTime)value).ToString("yyyyMMdd");
                    break;

                case "Time": //Para los tipos Date

                    newValue = ((DateTime)value).ToString("HHmmss");
                    break;

                case "DateTime": //Para los tipos Date time
                    // Dates become a compact digit string with no separators, from year to
                    // seconds, which MySQL can read as a datetime literal.
                    newValue = ((DateTime)value).ToString("yyyyMMddHHmmss");
                    break;

                default: //Para todos los demás tipos
                    newValue = "\"" + MySQLEscape(value.ToString()) + "\"";
                    break;
            }
            return newValue;
        }

        /// <summary>
        /// Método estático para prepara la fecha a formato sql MySql.
        /// </summary>
        /// <param name="date">Fecha que se convertirá.</param>
        /// <returns></returns>
        public static string getStringParseExcelDate(String date)
        {
            DateTime auxDate;
            // Text that parses as a date under the current culture is used directly; otherwise it
            // is read as a number.
            if (DateTime.TryParse(date, out auxDate))
            {
                return auxDate.ToString("yyyyMMddHHmmss");
            }
            else
            {
                double auxDate2;
                if (Double.TryParse(date, out auxDate2))
                {
                    // A number is taken as an OLE Automation date, the serial day count that
                    // spreadsheets store, with the fraction giving the time of day.
                    return DateTime.FromOADate(auxDate2).ToString("yyyyMMddHHmmss");
                }
                else
                {
                    DateTime minDate = DateTime.MinValue;
                    // Text that is neither a date nor a number does not throw; it yields
                    // DateTime.MinValue formatted the same way.
                    return minDate.ToString("yyyyMMddHHmmss");
                }
            }
        }

        /// <summary>
        /// Método estático para hacer el cambio de decodificación de UTF8 a ASCII
        /// </summary>
        /// <param name="text">El texto al que el queremos cambiar la decodificación.</param>
        /// <returns>Nuevo texto con la codificación ASCII</returns>
        public static string UTF8toASCII(string text)
        {
            Encoding Latin1Encoding = Encoding.GetEncoding("ISO-8859-1");
            Encoding utf8 = Encoding.UTF8;

            // The text is encoded as UTF-8 and converted to ISO-8859-1, and those bytes are
            // decoded back to a string. The net result is the same text, with any character that
            // has no ISO-8859-1 form replaced by the encoding's fallback character, while
            // characters such as ñ or é survive.
            byte[] utfBytes = utf8.GetBytes(text);
            byte[] latinBytes = Encoding.Convert(utf8, Latin1Encoding, utfBytes);
            string msg = Latin1Encoding.GetString(latinBytes);

            return msg;
        }

        /// <summary>
        /// Método estático para preparar la variable para el Insert mediante cadena Sring según su tipo y Su MySql type.
        /// </summary>
        /// <param name="type">El Tipo como string que tiene en MYSql el campo.</param>
        /// <param name="value">Variable con su valor.</param>
        /// <returns></returns>
        public static string getStringParseFromMySQLType(String type, object value)
        {
            string newValue = "";
            // A DBNull gives NULL whatever the column type; a plain null is not handled and throws
            // here.
            if (value.GetType().Name == "DBNull")
            {
                newValue = "NULL";
            }
            else
            {
                // Only the base type name is compared, lowercased and cut at the first
                // parenthesis, so "VARCHAR(255)" is matched as "varchar" and "DECIMAL(10,2)" as
                // "decimal".
                switch (type.ToLower().Split('(')[0])
                {
                    case "int": //Para los tipos INT
                    case "bit": //Para los tipos BIT
                    case "binary": //Para los tipos BINARY
                    case "varbinary":
                    case "blob":  //Para los tipos BLOB
                    case "longblob":
                        // Bytes go as a hexadecimal literal, as they are.
                        newValue = value is byte[] ? "X'" + Convert.ToHexString((byte[])value) + "'" : ConexionDB.UTF8toASCII(value.ToString());
                        break;

                    case "decimal": //Para los tipos DECIMAL
                    case "double": //Para los tipos DOUBLE
                    case "float": //Para los tipos FLOAT
                        // A date stored in a numeric column is written as its OLE Automation
                        // serial number, with a dot as the decimal separator.
                        if (value.GetType().Name == "DateTime" || value.GetType().Name == "Time")
                        {
                            DateTime auxDateTime = (DateTime)value;
                            newValue = auxDateTime.ToOADate().ToString().Replace(",", ".");
                        }
                        else
                        {
                            Double auxDouble;
                            // The parse only acts as a check; the text written is the original
                            // ToString with commas turned into dots, and text that does not parse
                            // becomes NULL instead of a quoted string.
                            if (Double.TryParse(value.ToString(), out auxDouble))
                            {
                                newValue = value.ToString().Replace(",", ".");
                            }
                            else
                                newValue = "NULL";
                        }
                        break;

                    case "varchar": //Para los tipos VARCHAR
                    case "longtext":  //Para los tipos LONGTEXT
                        // The Latin-1 conversion runs before escaping, so the escaped text is
                        // exactly what ends up between the single quotes.
                        newValue = "'" + ConexionDB.MySQLEscape(ConexionDB.UTF8toASCII(value.ToString())) + "'";
                        break;

                    case "timestamp": //Para los tipos TIMESTAMP
                    case "time": //Para los tipos TIME
                    case "datetime": //Para los tipos DATETIME
                        if (value.GetType().Name == "DateTime" || value.GetType().Name == "Time")
                        {
                            // Unlike getStringParseFromType, temporal columns keep milliseconds
                            // after a dot.
                            newValue = ((DateTime)value).ToString("yyyyMMddHHmmss.fff");//yyyyMMddHHmmss.fff
                        }
                        else
                        {
                            if (value.GetType().Name == "TimeSpan")
                            {
                                // A TimeSpan loses its colons, so 01:02:03 becomes 010203, a form
                                // MySQL accepts for TIME.
                                newValue = ((TimeSpan)value).ToString().Replace(":", "");
                            }
                            else
                            {
                                DateTime auxDate;
                                // Strings and other values go through the same fallbacks as
                                // getStringParseExcelDate: a culture date first, then an OLE
                                // Automation number, and finally DateTime.MinValue rather than an
                                // error.
                                if (DateTime.TryParse(value.ToString(), out auxDate))
                                {
                                    newValue = auxDate.ToString("yyyyMMddHHmmss.fff");
                                }
                                else
                                {
                                    double auxDate2;
                                    if (Double.TryParse(value.ToString(), out auxDate2))
                                    {
                                        newValue = DateTime.FromOADate(auxDate2).ToString("yyyyMMddHHmmss.fff");
                                    }
                                    else
                                    {
                                        DateTime minDate = DateTime.MinValue;
                                        newValue = minDate.ToString("yyyyMMddHHmmss.fff");
                                    }
                                }
                            }



                        }

                        break;

                    default: //Para todos los demás tipos.
                        // Unlisted types such as char or text are quoted and escaped like varchar.
                        newValue = "'" + ConexionDB.MySQLEscape(ConexionDB.UTF8toASCII(value.ToString())) + "'";
                        break;
                }
            }
            return newValue;
        }

        /// <summary>
        /// Método Estático para generar cadena de conexión de Clase ConexionDB.
        /// </summary>
        /// <param name="user">Variable con el usuario de la BD.</param>
        /// <param name="password">Variable con la contraseña  de la BD.</param>
        /// <param name="server">Variable con el DNS o Dirección IP del servidor.</param>
        /// <param name="schema">Variable con el Schema de la BD.</param>
        /// <param name="port">Variable con el Puerto de la BD.</param>
        /// <returns>Regresa la cadena de conexión</returns>
        public static string getCadenaConexion(string user, string password, string server, string schema, string port)
        {
            // Builds semicolon-separated key=value pairs in a fixed order. The parts are joined as
            // given, with no quoting of values.
            string cadena = "server=" + server + ";uid=" + user + ";pwd=" + password + ";port=" + port +
            ";SslMode=Preferred;persistsecurityinfo=True";
            // Only an empty schema omits the initial catalog; a null schema is not equal to "" and
            // appends the key with no value.
            if (schema != "")
            {
                cadena += ";Initial Catalog=" + schema;
            }
            return cadena;
        }

        /// <summary>
        /// Variable entera que containene la cantidad de segundos que se esperara 
        /// antes de terminar un tiempo de espera de cualquier consulta.
        /// </summary>
        public static int CommandTimeoutSeconds = 600;
        /// <summary>
        /// Shared by every instance. CreateCommand copies it onto new commands, and
        /// ApplyCommandTimeout applies it only to commands whose timeout is zero or negative.
        /// </summary>
        public static bool EntornoPre = false;
        /// <summary>
        /// Método Estático para Añadir Parámetro a la Clase DBCommand.
        /// </summary>
        /// <param name="name">Nombre de la Variable.</param>
        /// <param name="value">Valor de la Variable.</param>
        /// <param name="type">Tipo de la Variabe</param>
        /// <param name="command">Commando a la que se añadirá el parametro.</param>
        public static void addParameter(string name, Object value, DbType type, ref DbCommand command)
        {
            // The parameter is created by the command itself, so it has the provider's own
            // parameter type. The name must match the placeholder in CommandText, for example
            // "@id".
            DbParameter param = command.CreateParameter();
            param.ParameterName = name;
            param.Value = value;
            param.DbType = type;

            command.Parameters.Add(param);
        }

        /// <summary>
        /// Metodo estático para el escape de String.
        /// </summary>
        /// <param name="str">Variable tipo String para escapar.</param>
        /// <returns></returns>
        public static string MySQLEscape(string str)
        {
            // The pattern matches NUL, single quote, double quote, backspace, newline, carriage
            // return, tab, Ctrl-Z and backslash, and puts a backslash before each. For example
            // O'Neil becomes O\'Neil and a\b becomes a\\b.
            return Regex.Replace(str, @"[\x00\'\x22\b\n\r\t\cZ\\]", delegate (Match match)
            {
                string v = match.Value;
                switch (v)
                {
                    // Control characters cannot follow a backslash as they are, so each one is
                    // replaced by its letter form instead, such as newline becoming \n.
                    case "\x00":
                        return @"\" + "0";
                    case "\b":
                        return @"\" + "b";
                    case "\n":
                        return @"\" + "n";
                    case "\r":
                        return @"\" + "r";
                    case "\t":
                        return @"\" + "t";
                    case "\u001A":
                        return @"\" + "Z";
                    default:
                        // Quotes and the backslash itself are kept and prefixed, so the default
                        // branch only receives printable characters.
                        return @"\" + v;
                }
            });
        }

        #region Lista  metodos

        /// <summary>
        /// Método que obtiene un objeto de tipo DbCommand.
        /// </summary>
        /// <returns></returns>
        public DbCommand CreateCommand()
        {
            lock (syncRoot)
            {
                // The connection is made usable first, so the command comes from a live
                // connection; later Execute calls rebind it anyway.
                openConnection();

                DbCommand command = db.CreateCommand();

                command.CommandTimeout = ConexionDB.CommandTimeoutSeconds;

                return command;
            }
        }

        /// <summary>
        /// Método que ejecuta un comando, y retorna en entero las filas afectadas.
        /// </summary>
        /// <param name="command">Comando que se ejecutará.</param>
        /// <returns>Número o int que indica las filas afectadas.</returns>
        public int ExecuteNonQuery(DbCommand command, bool inTransaction = false)
        {
            lock (syncRoot)
            {
                openConnection();
                ApplyCommandTimeout(command);

                int ret = 0;
                int retryCount = 0;
                const int retryDelayMs = 200;
                const int retryTimeoutMs = 10000;
                Exception lastError = null;

                // The budget counts only the sleeps: with 200 ms delays and a 10000 ms limit,
                // retryCount runs from 0 to 50, so there are at most 51 attempts plus the time
                // spent executing.
                while (retryCount * retryDelayMs <= retryTimeoutMs)
                {
                    try
                    {
                        // Binding is repeated on each attempt because TryReconnect replaces db,
                        // and the command must point at the new connection.
                        BindCommand(command);
                        ret = command.ExecuteNonQuery();
                        return ret;
                    }
                    catch (Exception e)
                    {
                        lastError = e;
                        // Only a lost connection is retried: with the connection still open the
                        // server has answered (an error, a timeout) and the statement may have run.
                        if (t != null || db.State == ConnectionState.Open)
                            throw;

                        // A reconnect that fails ends the loop at once, and the caller receives an
                        // InvalidOperationException that wraps the last statement error.
                        if (!TryReconnect())
                            break;

                        System.Threading.Thread.Sleep(retryDelayMs);
                        retryCount++;
                    }
                }

                throw new InvalidOperationException(
                    "ExecuteNonQuery agotó reintentos tras " + retryTimeoutMs + "ms.", lastError);
            }
        }

        /// <summary>
        /// Método que ejecuta un comando sql para obtener un DataTable con datos obtenidos.
        /// </summary>
        /// <param name="command">Variable donde esta contenida el comando sql que se ejecutará.</param>
        /// <returns></returns>
        public DataTable ExecuteDataTable(DbCommand command)
        {
            lock (syncRoot)
            {
                openConnection();
                ApplyCommandTimeout(command);

                DataTable dt = new DataTable();
                int retryCount = 0;
                // Reads get a longer budget than writes: 30000 / 200 allows retryCount from 0 to
                // 150, so at most 151 attempts.
                const int retryTimeoutMs = 30000;
                const int retryDelayMs = 200;
                Exception lastError = null;

                while (retryCount * retryDelayMs <= retryTimeoutMs)
                {
                    try
                    {
                        BindCommand(command);
                        // The cast requires a command created by a MySqlConnector connection, such
                        // as those from CreateCommand; any other DbCommand throws here, and that
                        // error counts as a failed attempt.
                        using (MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)command))
                        {
                            // Rows of a failed attempt are dropped before the retry fills again.
                            dt.Clear();
                            da.Fill(dt);
                        }
                        return dt;
                    }
                    catch (Exception e)
                    {
                        lastError = e;
                        // Unlike ExecuteNonQuery, a read is retried even while the connection
                        // reports Open, since refilling the table has no side effect; only an
                        // active transaction rethrows at once.
                        if (t != null)
                            throw;

                        if (!TryReconnect())
                            break;

                        System.Threading.Thread.Sleep(retryDelayMs);
                        retryCount++;
                    }
                }

                throw new InvalidOperationException(
                    "ExecuteDataTable agotó reintentos tras " + retryTimeoutMs + "ms.", lastError);
            }
        }

        /// <summary>
        /// Método que ejecuta un comando sql para obtener un DbDataReader con datos obtenidos.
        /// Usar con precaución: el reader mantiene la conexión ocupada hasta que el caller
        /// complete la iteración y lo cierre.
        /// </summary>
        /// <param name="command">Variable del comando sql.</param>
        /// <returns></returns>
        public DbDataReader ExecuteReader(DbCommand command)
        {
            lock (syncRoot)
            {
                openConnection();
                ApplyCommandTimeout(command);
                BindCommand(command);
                // The lock covers only the start of execution. The returned reader still occupies
                // the connection, and it is not retried on failure.
                return command.ExecuteReader();
            }
        }

        /// <summary>
        /// Método que ejecuta un comando y regresa el valor de la primera fila/columna.
        /// Útil para COUNT(*), SUM, etc., sin materializar un DataTable.
        /// </summary>
        /// <param name="command">Variable donde esta contenida el comando sql que se ejecutará.</param>
        /// <returns></returns>
        public object ExecuteScalar(DbCommand command)
        {
            lock (syncRoot)
            {
                openConnection();
                ApplyCommandTimeout(command);
                BindCommand(command);
                // Runs a single attempt with no retry; the result is whatever the provider returns
                // for the first column of the first row.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Método que inicializa la transacción.
        /// </summary>
        public void startTrans()
        {
            lock (syncRoot)
            {
                openConnection();
                // From here on BindCommand puts t on every command and BulkInsert uses it, and the
                // Execute methods stop retrying.
                t = db.BeginTransaction();
            }
        }

        /// <summary>
        /// Método que hace el cargue masivo de datos a la BD.
        /// </summary>
        /// <param name="dt">Tabla con los datos que se cargaran.</param>
        /// <param name="esquema">Variable con el string del esquema.</param>
        /// <param name="tabla">Variable con el string de la tabla.</param>
        /// <returns>Regresa la cantidad de filas afectadas.</returns>
        public long BulkInsert(DataTable dt, String esquema, String tabla)
        {
            lock (syncRoot)
            {
                openConnection();
            // The bulk copy runs on the instance's connection and joins the current transaction,
            // or none when t is null.
            var bulkCopy = new MySqlConnector.MySqlBulkCopy(db, t);  // transacción de instancia

            // Schema and table names are wrapped in backticks, so names containing spaces or
            // reserved words work as written.
            bulkCopy.DestinationTableName = "`" + esquema + "`.`" + tabla + "`";

            // Mapeos explícitos columna a columna (mismo orden, posición 0-based)
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                // Each DataTable column is mapped by position to a destination column of the same
                // name, so the DataTable's column names must match the target table's.
                bulkCopy.ColumnMappings.Add(
                    new MySqlConnector.MySqlBulkCopyColumnMapping(i, dt.Columns[i].ColumnName, null));
            }

            var result = bulkCopy.WriteToServer(dt);

            // Returns the row count reported by the bulk copy; unlike the Execute methods there is
            // no retry.
            return result.RowsInserted;
        }
        }

        /// <summary>
        /// Método que realiza los commit en la transacción.
        /// </summary>
        public void commitTrans()
        {
            lock (syncRoot)
            {
                // While a transaction is active, openConnection only reopens a closed connection
                // and never pings or swaps it.
                openConnection();
                if (t != null)
                {
                    t.Commit();
                }
                // If Commit throws, this line is not reached and t stays set, so the caller can
                // still call rollbackTrans.
                t = null;
            }
        }

        /// <summary>
        /// Método que realiza los rollback en la transacción.
        /// </summary>
        public void rollbackTrans()
        {
            lock (syncRoot)
            {
                // Rollback never throws to the caller. A disposed transaction or connection is
                // ignored silently, other errors are passed to DatosTrace.Error, and finally
                // always clears t.
                try
                {
                    if (t != null)
                    {
                        t.Rollback();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception ex)
                {
                    DatosTrace.Error("rollbackTrans (ignorado)", ex);
                }
                finally
                {
                    t = null;
                }
            }
        }

        /// <summary>
        /// Método para obtener el DbType de un valor
        /// </summary>
        /// <param name="valor">Variable tipo string con el valor del cual se obtendrá el tipo de la variable</param>
        /// <returns></returns>
        public DbType GetDbType(object valor)
        {
            // Types are checked in order against exact CLR types. Anything unlisted, such as
            // double, float or byte[], falls back to DbType.String, so 3.5 is typed as String.
            if (valor is string)
                return DbType.String;
            else if (valor is Int16)
                return DbType.Int16;
            else if (valor is Int32)
                return DbType.Int32;
            else if (valor is Int64)
                return DbType.Int64;
            else if (valor is DateTime)
                return DbType.DateTime;
            else if (valor is bool)
                return DbType.Boolean;
            else if (valor is decimal)
                return DbType.Decimal;
            else if (valor is Guid)
                return DbType.Guid;
            else
                return DbType.String;
        }
        #endregion

        #region Privated
        /// <summary>
        /// Metodo privado para abrir la coneccion al MySql.
        /// </summary>
        /// <returns></returns>
        private void openConnection()
        {
            // After Desconectar, db is null, and a fresh connection object is built from the saved
            // connection string.
            if (db == null)
            {
                db = new MySqlConnection(connectionString);
            }

            // A Broken connection cannot be reopened, so it is closed and disposed, with errors
            // ignored, and then replaced before the open logic below runs.
            if (db.State == ConnectionState.Broken)
            {
                try
                {
                    db.Close();
                }
                catch
                {
                    // ignore: return to a known-Closed state below
                }

                try
                {
                    db.Dispose();
                }
                catch
                {
                }

                db = new MySqlConnection(connectionString);
            }

            // With a transaction active the connection is only opened when closed, never pinged or
            // closed, because closing it would end the transaction.
            if (t != null)
            {
                if (db.State == ConnectionState.Closed)
                {
                    db.Open();
                }
            }
            else
            {
                if (db.State == ConnectionState.Open)
                {
                    // Verificar conexión viva con SELECT 1 antes de usarla.
                    // MySQL puede cerrarla por wait_timeout/idle timeout dejando
                    // el objeto Open pero con el socket inservible.
                    if (PingConnection())
                        return;

                    try { db.Close(); } catch { /* conexión ya estaba cerrada */ }
                }

                if (db.State == ConnectionState.Closed)
                {
                    db.Open();
                }
            }
        }

        private bool PingConnection()
        {
            try
            {
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1";
                    // The short timeout keeps a dead socket from stalling every public call for
                    // the full command timeout.
                    cmd.CommandTimeout = 5;
                    cmd.ExecuteScalar();
                }
                return true;
            }
            catch
            {
                // Any failure counts as a dead connection; the exception itself is discarded.
                return false;
            }
        }

        /// <summary>
        /// Reconexión forzada tras fallo de red. Cierra la conexión existente
        /// y abre una nueva.
        /// </summary>
        private bool TryReconnect()
        {
            try
            {
                // The old connection is closed and disposed before a new one is opened, so only
                // one connection belongs to the instance at any time.
                if (db != null)
                {
                    if (db.State != ConnectionState.Closed)
                    {
                        db.Close();
                    }
                    db.Dispose();
                }

                db = new MySqlConnection(connectionString);
                db.Open();
                return true;
            }
            catch
            {
                // Returning false instead of throwing lets the retry loops stop and report the
                // original statement error.
                return false;
            }
        }

        private static void ApplyCommandTimeout(DbCommand command)
        {
            // Only a missing or nonpositive timeout is replaced, so a caller's own positive
            // timeout is kept.
            if (command.CommandTimeout <= 0)
            {
                command.CommandTimeout = CommandTimeoutSeconds;
            }
        }

        private void BindCommand(DbCommand command)
        {
            if (command == null)
            {
                return;
            }

            // Attaching both connection and transaction on every run keeps a command valid after a
            // reconnect and enlists it in whatever transaction is current, or none when t is null.
            command.Connection = db;
            command.Transaction = t;
        }
        #endregion
    }
}
