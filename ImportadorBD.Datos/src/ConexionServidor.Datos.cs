/*
 * Data-access methods for a MySQL-backed importer. Each method builds a DbCommand through
 * ConexionDB, binds values with addParameter, and runs it with ExecuteScalar, ExecuteNonQuery or
 * ExecuteDataTable. Any exception is caught, logged through DatosTrace and turned into a neutral
 * result: a default DateTime, false, 0 or an empty DataTable. The methods cover import timestamps,
 * variables, the service heartbeat, cleanup of imports stuck in progress, programs and a
 * verification log. The largest method, comparar, diffs an origin table against a destination
 * table with three join queries, turns the differences into DELETE, UPDATE and INSERT statement
 * text, and records counts and that text in log_verificaciones.
 */
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace ImportadorBD.Datos
{
    /// <summary>
    /// Clase del acceso a datos. Controla los accesos a bbdd mysql
    /// </summary>
    public partial class ConexionServidor
    {

        /// <summary>
        /// Returns the latest fh_inicio among imports of the given volcado in state 3, optionally
        /// skipping one import and shifting the result back by whole hours. With reiniciar set, no
        /// query runs and the default DateTime (DateTime.MinValue) comes back at once, as it also
        /// does when nothing matches or the query throws.
        /// </summary>
        public DateTime getUltimaFechaHoraImportacion(Int32 id_volcado, UInt64 id_importacion_excluido = 0, bool reiniciar = false, int RectificacionTiempoHoras = 0)
        {
            if (!reiniciar)
            {
                DbCommand c = ConexionDB.CreateCommand();
                string selCampoFecha = "Max(i.fh_inicio)\n";
                // Only a positive number of hours changes the select, so zero or negative values
                // keep the plain Max. For example, 2 turns a latest start of 10:00 into 08:00.
                if (RectificacionTiempoHoras > 0)
                {
                    selCampoFecha = "DATE_SUB(Max(i.fh_inicio), INTERVAL " + RectificacionTiempoHoras.ToString() + " HOUR)\n";
                }

                c.CommandText = "SELECT\n" +
                                selCampoFecha +
                                "FROM\n" +
                                "importaciones AS i\n" +
                                "WHERE\n" +
                                "i.id_volcado = @id_volcado AND i.id_estado = 3";

                // Zero means no import is excluded, so the extra condition and its parameter are
                // added only for a nonzero id.
                if (id_importacion_excluido != 0) {
                    c.CommandText += " AND i.id_importacion <> @id_importacion_excluido";
                    ConexionDB.addParameter("@id_importacion_excluido", id_importacion_excluido, DbType.UInt64, ref c);
                }           
                ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);

                try
                {
                    object ultimaFecha = ConexionDB.ExecuteScalar(c);

                    // An aggregate over no matching rows returns DBNull, whose ToString is empty,
                    // so an empty history yields the default DateTime.
                    if (ultimaFecha.ToString() == null || ultimaFecha.ToString() == "")
                    {
                        return (new DateTime());
                    } else {
                        // The value is turned into text and parsed back, so the result depends on
                        // the current culture reading the same date format it printed.
                        return (Convert.ToDateTime(ultimaFecha.ToString()));
                    }                    
                } catch (Exception ex) {
                    DatosTrace.Error(ex.Message, ex);
                    return (new DateTime());
                }
            } else {
                return (new DateTime());
            }
        }

        /// <summary>
        /// Stores one value of a variable for an import. It returns true only when the insert
        /// reports at least one affected row, and false on zero rows or an exception.
        /// </summary>
        public bool addImportacionVariable(ulong id_importacion, int id_variable, string valor) {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "INSERT INTO importaciones_variables_valores (id_importacion, id_variable, valor)\n" +
                            "VALUES(@id_importacion, @id_variable, @valor)";

            ConexionDB.addParameter("@id_importacion", id_importacion, DbType.UInt64, ref c);
            ConexionDB.addParameter("@id_variable", id_variable, DbType.UInt32, ref c);
            ConexionDB.addParameter("@valor", valor, DbType.String, ref c);

            try
            {
                if (ConexionDB.ExecuteNonQuery(c, false) > 0)
                {
                    return (true);
                } else {
                    return (false);
                }
            } catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }
        }

        /// <summary>
        /// Inserts a named variable with is_sql always set to 1. Success means one or more affected
        /// rows.
        /// </summary>
        public bool addVariable(string nombre, string valor) {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "INSERT INTO variables (nombre, valor, is_sql)\n" +
                            "VALUES(@nombre, @valor, 1)";

            ConexionDB.addParameter("@nombre", nombre, DbType.String, ref c);
            ConexionDB.addParameter("@valor", valor, DbType.String, ref c);

            try
            {
                if (ConexionDB.ExecuteNonQuery(c, false) > 0)
                {
                    return (true);
                } else {
                    return (false);
                }
            } catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }
        }

        /// <summary>
        /// Renames and revalues a variable by id. The result is false when the statement affects no
        /// row, for example an id that does not exist, and also when it throws.
        /// </summary>
        public bool updateVariable(int id_variable, string nombre, string valor) {
            DbCommand c = ConexionDB.CreateCommand();
            
            // The command is created a second time and the first one is simply replaced, so only
            // this instance carries the text and parameters.
            c = ConexionDB.CreateCommand();
            c.CommandText = "UPDATE variables SET nombre = @nombre, valor = @valor WHERE id_variable = @id_variable";

            ConexionDB.addParameter("@id_variable", id_variable, DbType.UInt32, ref c);
            ConexionDB.addParameter("@nombre", nombre, DbType.String, ref c);
            ConexionDB.addParameter("@valor", valor, DbType.String, ref c);

            try
            {

                if (ConexionDB.ExecuteNonQuery(c, false) > 0)
                {
                    return (true);
                } else {
                    return (false);
                }
            } catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }
        }

        /// <summary>
        /// The affected-row count is not checked, so deleting an id that does not exist still
        /// returns true. Only an exception gives false.
        /// </summary>
        public bool deleteVariable(int id_variable) {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "DELETE FROM variables WHERE\n" +
                            " id_variable = @id_variable";

            ConexionDB.addParameter("@id_variable", id_variable, DbType.UInt32, ref c);

            try
            {

                ConexionDB.ExecuteNonQuery(c, false);

            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Devuelve todos los campos de la última importación, o nulos si no hay ninguna
        /// </summary>
        /// <param name="id_programa">ID del programa</param>
        /// <returns>Una DataTable del resultado</returns>
        public DataTable getUltimaImportacionPrograma(int id_programa) {
            
            // Three scalar subqueries return one row. ultimo_estado and ultimo_inicio come from
            // the same most recent import by fh_inicio, and ultimo_ok is the latest start among
            // imports in the Estados.Correcto state. Each column is NULL when the program has no
            // such import.
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT (SELECT id_estado FROM importaciones WHERE id_programa = @idp ORDER BY fh_inicio DESC LIMIT 1) AS ultimo_estado, " +
                            "(SELECT fh_inicio FROM importaciones WHERE id_programa = @idp ORDER BY fh_inicio DESC LIMIT 1) AS ultimo_inicio, " +
                            "(SELECT MAX(fh_inicio) FROM importaciones WHERE id_programa = @idp AND id_estado = " + ConexionServidor.Estados.Correcto.ToString() + ") AS ultimo_ok";

            ConexionDB.addParameter("@idp", id_programa, DbType.Int32, ref c);
            try
            {
                return (ConexionDB.ExecuteDataTable(c));
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return (new DataTable());
            }
        }

        //Estado y Heartbeat
        public void RegistrarLatidoServicio(string host, string version, bool arranque)
        {
            // Records that the service on a host is alive. It relies on a unique key of
            // servicios_estado, so a host that already has a row gets that row updated instead of
            // a new one. NOW(3) stores milliseconds.
            DbCommand c = ConexionDB.CreateCommand();
            // A start-up beat also resets fh_arranque, while a regular beat only moves
            // fh_ultimo_latido and the version.
            if (arranque)
            {
                c.CommandText = "INSERT INTO servicios_estado (host_name, version, fh_arranque, fh_ultimo_latido) VALUES (@h, @v, NOW(3), NOW(3)) ON DUPLICATE KEY UPDATE version=@v, fh_arranque=NOW(3), fh_ultimo_latido=NOW(3)";
            }
            else
            {
                c.CommandText = "INSERT INTO servicios_estado (host_name, version, fh_ultimo_latido) VALUES (@h, @v, NOW(3)) ON DUPLICATE KEY UPDATE version=@v, fh_ultimo_latido=NOW(3)";
            }

            ConexionDB.addParameter("@h", host, DbType.String, ref c);
            // A null or empty version is stored as NULL rather than as an empty string.
            ConexionDB.addParameter("@v", (String.IsNullOrEmpty(version) ? (object)DBNull.Value : version), DbType.String, ref c);
            
            try
            {
                ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); }
        }

        /// <summary>
        /// Closes imports still marked EnProceso with no fh_fin by moving them to Error and
        /// stamping fh_fin. The return value is the number of rows changed, or 0 when the update
        /// throws.
        /// </summary>
        public int MarcarImportacionesHuerfanasEnProceso()
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Buscamos importaciones sin fecha de fin y estado 'En Proceso'
            c.CommandText = "UPDATE importaciones SET id_estado = @id_estado, fh_fin = NOW() WHERE id_estado = @id_estado_en_proceso AND fh_fin IS NULL";
            ConexionDB.addParameter("@id_estado", Estados.Error, DbType.Int32, ref c);
            ConexionDB.addParameter("@id_estado_en_proceso", Estados.EnProceso, DbType.Int32, ref c);

            try
            {
                return ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return 0;
            }
        }


        /// <summary>
        /// Returns every column of programs whose habilitado is 1, or an empty table on failure.
        /// </summary>
        public DataTable getAllProgramasActivos()
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "SELECT p.* \n" +
                            "FROM\n" +
                            "programas AS p\n" +
                            "WHERE\n" +
                            "p.habilitado = 1";
            try
            {
                return (ConexionDB.ExecuteDataTable(c));
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return (new DataTable());
            }
        }

        /// <summary>
        /// Ejecuta un drop table
        /// </summary>
        public bool deleteTable(String tabla) {
            // The table name is appended to DROP TABLE exactly as given. The method returns true
            // unless execution throws.
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "DROP TABLE " + tabla;
            try
            {
                ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Hace un update del campo habilitado
        /// </summary>
        public bool habilitarPrograma(int id_programa, int valor) {
            DbCommand c = ConexionDB.CreateCommand();
            // Both integers are written into the statement text directly. Whether any program row
            // matched is not checked, so an unknown id still returns true.
            c.CommandText = "UPDATE programas SET habilitado = " + valor.ToString() + " WHERE id_programa = " + id_programa.ToString();
            try
            {
                ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// Compares an origin table with a destination table joined on campo_union, using the
        /// destination field list of id_volcado. From the result it builds the statements that
        /// would make origin match destination: delete origin rows missing in destination, update
        /// origin rows whose mapped fields differ, and insert destination rows missing in origin.
        /// Any failed query ends with false before the log row is written.
        /// </summary>
        public bool comparar(string esquema_origen, string tabla_origen, string esquema_dest, string tabla_dest, string campo_union, string id_volcado, int id_programa) {
            DbCommand c = ConexionDB.CreateCommand();
            // Adds a unique index named after campo_union on the destination. If this statement
            // throws, the method returns false before any comparison runs.
            c.CommandText = "ALTER TABLE " + esquema_dest + "." + tabla_dest + 
                            " ADD UNIQUE " + campo_union + " (" + campo_union + ");";
            try
            {
                ConexionDB.ExecuteNonQuery(c, false);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            // Finds origin rows whose key has no match in the destination, which are the
            // candidates for DELETE.
            c.CommandText = "SELECT q1.* FROM " + esquema_origen + "." + tabla_origen +
                " AS q1 " +
                      " LEFT JOIN " + esquema_dest + "." + tabla_dest +  " AS q2 " +
                      "ON q2." + campo_union + " = q1." + campo_union +
                " WHERE q2." + campo_union + " IS NULL";
            DataTable dtDelete;
            try
            {
                dtDelete = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            // Primero obtenemos los campos del tablas destino, según el volcado
            DataTable dtCamposDest = getCamposDestinoByIdVolcado(int.Parse(id_volcado));

            // Ahora construimos la cadena para que que aquellos campos que coincidan en ambos lados se sacan para el update
            string campos = "";
            foreach (DataRow dRow in dtCamposDest.Rows) {
                // The <=> operator compares safely with NULL, and NOT makes a NULL-versus-value
                // pair count as different. For fields a and b the text becomes "NOT q1.a <=> q2.a
                // OR NOT q1.b <=> q2.b OR ".
                campos = campos + "NOT q1." + dRow["nombre_campo_bd"].ToString() + " <=> q2." + dRow["nombre_campo_bd"].ToString() + " OR ";
            }
            // The three trims remove the trailing " OR ": trailing spaces first, then 'R', then
            // 'O'. So "... q2.b OR " ends as "... q2.b ". A field name ending in uppercase O is
            // not cut, because the trim stops at the space before it.
            campos = campos.TrimEnd(' ');
            campos = campos.TrimEnd('R');
            campos = campos.TrimEnd('O');

            // Selects the destination side (q2) of rows present in both tables where at least one
            // mapped field differs. These values feed the UPDATE statements.
            c.CommandText = "SELECT q2.* FROM " + esquema_origen + "." + tabla_origen +
                " AS q1 " +
                      " INNER JOIN " + esquema_dest + "." + tabla_dest + " AS q2 " +
                      "ON q2." + campo_union + " = q1." + campo_union +
                " WHERE " + campos;
            DataTable dtUpdate;
            try
            {
                dtUpdate = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            // The aliases are reversed here: q1 is the destination. The query finds destination
            // rows absent from origin, which become INSERT statements.
            c.CommandText = "SELECT q1.* FROM " + esquema_dest + "." + tabla_dest +
                " AS q1 " +
                      " LEFT JOIN " + esquema_origen + "." + tabla_origen + " AS q2 " +
                      "ON q2." + campo_union + " = q1." + campo_union +
                " WHERE q2." + campo_union + " IS NULL";
            DataTable dtInsert;
            try
            {
                dtInsert = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            // The deletes, updates and inserts counters count statements built, while the
            // DataTable row counts give the differences found. Both are logged side by side.
            string errores = "";
            string estado = "OK";
            int deletes = 0, updates = 0, inserts = 0;
            string sql_statements = "";

            foreach (DataRow dRow in dtDelete.Rows) {
                // The key value is written without quotes, as a bare literal.
                c.CommandText = "DELETE FROM " + esquema_origen + "." + tabla_origen + " WHERE " + campo_union + " = " + dRow[campo_union].ToString() + ";";
                try
                {
                    // Statements are only appended to sql_statements, separated by spaces. This
                    // method never executes them against origin.
                    sql_statements = sql_statements + c.CommandText + " ";
                    deletes++;
                }
                catch (Exception ex) {
                    DatosTrace.Error(ex.Message, ex);
                    estado = "Fallo";
                    errores = errores + "[DELETE] - " + dRow[campo_union].ToString() + ": " + ex.Message + ";";
                    return false;
                }
            }
            foreach (DataRow dRow in dtUpdate.Rows)
            {
                string strcampos = "";
                foreach (DataRow dRowCampos in dtCamposDest.Rows)
                {
                    // An empty text value, which is how DBNull prints, becomes SQL null whatever
                    // the column type is.
                    if (dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString() == "")
                    {
                        strcampos = strcampos + dRowCampos["nombre_campo_bd"].ToString() + " = null, ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "CHAR" || dRowCampos["campo_tipo"].ToString() == "VARCHAR" ||
                         dRowCampos["campo_tipo"].ToString() == "TEXT" || dRowCampos["campo_tipo"].ToString() == "LONGTEXT" ||
                         dRowCampos["campo_tipo"].ToString() == "MEDIUMTEXT")
                    {
                        // Backslashes are doubled before single quotes are doubled, so the value
                        // stays a single MySQL string literal.
                        strcampos = strcampos + dRowCampos["nombre_campo_bd"].ToString() + " = '" + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Replace("\\", "\\\\").Replace("'", "''") + "', ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "DATE" || dRowCampos["campo_tipo"].ToString() == "DATETIME")
                    {
                        string[] valos;
                        string campoCad = "";
                        if (dRowCampos["campo_tipo"].ToString() == "DATE")
                        {
                            // The DATE case takes the text before the first space, splits it on
                            // '/' and reorders it from day/month/year to year-month-day. This
                            // assumes the current culture prints dates as day/month/year.
                            valos = dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Split(' ')[0].Split('/');
                            campoCad = valos[2] + "-" + valos[1] + "-" + valos[0];
                        }
                        else
                        {
                            // The DATETIME case reorders the date part the same way and keeps the
                            // time part after the first space unchanged.
                            valos = dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Split(' ');
                            string[] valos2 = valos[0].Split('/');
                            campoCad = valos2[2] + "-" + valos2[1] + "-" + valos2[0] + " " + valos[1];
                        }
                        
                        strcampos = strcampos + dRowCampos["nombre_campo_bd"].ToString() + " = '" + campoCad + "', ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "FLOAT" || dRowCampos["campo_tipo"].ToString() == "DOUBLE" ||
                             dRowCampos["campo_tipo"].ToString().StartsWith("DECIMAL"))
                    {
                        // A comma is replaced with a dot so that cultures with a decimal comma
                        // still produce a valid SQL number, for example 3,5 becomes 3.5.
                        strcampos = strcampos + dRowCampos["nombre_campo_bd"].ToString() + " = " + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Replace(",", ".") + ", ";
                    }
                    else
                    {
                        // Any other type is written as its raw text without quotes.
                        strcampos = strcampos + dRowCampos["nombre_campo_bd"].ToString() + " = " + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString() + ", ";
                    }
                }
                // The trims strip the trailing ", " left by the last field.
                strcampos = strcampos.TrimEnd(' ');
                strcampos = strcampos.TrimEnd(',');

                // Origin is updated with the destination values, matched on campo_union.
                c.CommandText = "UPDATE " + esquema_origen + "." + tabla_origen + " SET " + strcampos +
                                " WHERE " + campo_union + " = " + dRow[campo_union].ToString() + ";";

                try
                {
                    sql_statements = sql_statements + c.CommandText + " ";
                    updates++;
                }
                catch (Exception ex) {
                    DatosTrace.Error(ex.Message, ex);
                    estado = "Fallo";
                    errores = errores + "[UPDATE] - " + dRow[campo_union].ToString() + ": " + ex.Message + ";";
                    return false;
                }
            }
            foreach (DataRow dRow in dtInsert.Rows)
            {
                string camposInsert = "";
                string values = "";
                // The column list and the value list are built in one pass over dtCamposDest, so
                // the nth column always lines up with the nth value.
                foreach (DataRow dRowCampos in dtCamposDest.Rows) { 
                    camposInsert = camposInsert + dRowCampos["nombre_campo_bd"].ToString() + ", ";
                    if (dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString() == "")
                    {
                        values = values + "null, ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "CHAR" || dRowCampos["campo_tipo"].ToString() == "VARCHAR" ||
                         dRowCampos["campo_tipo"].ToString() == "TEXT" || dRowCampos["campo_tipo"].ToString() == "LONGTEXT" ||
                         dRowCampos["campo_tipo"].ToString() == "MEDIUMTEXT")
                    {
                        values = values + "'" + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Replace("\\", "\\\\").Replace("'", "''") + "', ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "DATE" || dRowCampos["campo_tipo"].ToString() == "DATETIME")
                    {
                        string[] valos;
                        string campoCad = "";
                        if (dRowCampos["campo_tipo"].ToString() == "DATE")
                        {
                            valos = dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Split(' ')[0].Split('/');
                            campoCad = valos[2] + "-" + valos[1] + "-" + valos[0];
                        }
                        else
                        {
                            valos = dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Split(' ');
                            string[] valos2 = valos[0].Split('/');
                            campoCad = valos2[2] + "-" + valos2[1] + "-" + valos2[0] + " " + valos[1];
                        }
                        values = values + "'" + campoCad + "', ";
                    }
                    else if (dRowCampos["campo_tipo"].ToString() == "FLOAT" || dRowCampos["campo_tipo"].ToString() == "DOUBLE" ||
                             dRowCampos["campo_tipo"].ToString().StartsWith("DECIMAL"))
                    {
                        values = values + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString().Replace(",", ".") + ", ";
                    }
                    else
                    {
                        values = values + dRow[dRowCampos["nombre_campo_bd"].ToString()].ToString() + ", ";
                    }
                }
                // The trailing ", " is removed from both lists the same way as in the update
                // branch.
                values = values.TrimEnd(' ');
                values = values.TrimEnd(',');
                camposInsert = camposInsert.TrimEnd(' ');
                camposInsert = camposInsert.TrimEnd(',');
                

                // The row is inserted into origin with every mapped destination field.
                c.CommandText = "INSERT INTO " + esquema_origen + "." + tabla_origen + " (" + camposInsert + ") VALUES (" + values + ");";

                try
                {
                    sql_statements = sql_statements + c.CommandText + " ";
                    inserts++;
                }
                catch (Exception ex) {
                    DatosTrace.Error(ex.Message, ex);
                    estado = "Fallo";
                    errores = errores + "[INSERT] - " + dRow[campo_union].ToString() + ": " + ex.Message + ";";
                    return false;
                }
            }

            // Insertamos el registro de verificación
            DbCommand c2 = ConexionDB.CreateCommand();
            // Writes one verification row holding the differences found, the statements built, the
            // estado and error text, and the full generated SQL in resultado_sql.
            c2.CommandText = "INSERT INTO log_verificaciones (id_programa, id_volcado, num_deletes, num_deletes_registrados, num_updates, num_updates_registrados, num_insert, num_insert_registrados, estado, error_msg, fh_verificacion, resultado_sql) VALUES (@id_programa, @id_volcado, @num_deletes, @num_deletes_reg, @num_updates, @num_updates_reg, @num_insert, @num_insert_reg, @estado, @error_msg, NOW(), @resultado_sql)";
            ConexionDB.addParameter("@id_programa", id_programa, DbType.Int32, ref c2);
            // id_volcado is stored as text, and a null value is sent as DBNull.
            ConexionDB.addParameter("@id_volcado", id_volcado == null ? (object)DBNull.Value : id_volcado, DbType.String, ref c2);
            ConexionDB.addParameter("@num_deletes", dtDelete.Rows.Count, DbType.Int32, ref c2);
            ConexionDB.addParameter("@num_deletes_reg", deletes, DbType.Int32, ref c2);
            ConexionDB.addParameter("@num_updates", dtUpdate.Rows.Count, DbType.Int32, ref c2);
            ConexionDB.addParameter("@num_updates_reg", updates, DbType.Int32, ref c2);
            ConexionDB.addParameter("@num_insert", dtInsert.Rows.Count, DbType.Int32, ref c2);
            ConexionDB.addParameter("@num_insert_reg", inserts, DbType.Int32, ref c2);
            // The ?? fallbacks keep an empty string where a null would otherwise be sent.
            ConexionDB.addParameter("@estado", estado ?? string.Empty, DbType.String, ref c2);
            ConexionDB.addParameter("@error_msg", errores ?? string.Empty, DbType.String, ref c2);
            ConexionDB.addParameter("@resultado_sql", sql_statements ?? string.Empty, DbType.String, ref c2);

            try
            {
                ConexionDB.ExecuteNonQuery(c2, false);

            }
            catch (Exception ex) {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            // True is reached only after the log row has been written.
            return (true);
        }

        /// <summary>
        /// Hace un insert de un mensaje
        /// </summary>
        public bool log(int id_programa, string msg) {
            // Insertamos el registro de verificación
            DbCommand c2 = ConexionDB.CreateCommand();
            // Records a free-text message as a verification row. It uses zero counts, a NULL
            // id_volcado and estado 'Fallo', and leaves resultado_sql unset. False means the
            // insert threw.
            c2.CommandText = "INSERT INTO log_verificaciones (id_programa, id_volcado, num_deletes, num_deletes_registrados, num_updates, num_updates_registrados, num_insert, num_insert_registrados, estado, error_msg, fh_verificacion) VALUES (@id_programa, NULL, 0,0,0,0,0,0, 'Fallo', @error_msg, NOW())";
            ConexionDB.addParameter("@id_programa", id_programa, DbType.Int32, ref c2);
            ConexionDB.addParameter("@error_msg", msg ?? string.Empty, DbType.String, ref c2);

            try
            {
                ConexionDB.ExecuteNonQuery(c2, false);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }

            return (true);
        }

        /// <summary>
        /// Genera una tabla con las consultas analíticas
        /// </summary>
        /// <param name="incremental">Si es incremental</param>
        /// <param name="cadenaConexion">La cadena de conexión</param>
        public DataTable generarConsultasAnalitica(int incremental, string cadenaConexion) {
            // Delegates to the four-argument overload, passing 0 for both extra arguments.
            return generarConsultasAnalitica(incremental, cadenaConexion, 0, 0);
        }

    }




}
