/*
 * Manages the importer's catalog through ConexionDB. It records which fields of a source table
 * each volcado copies and under what destination name, reads field type and key metadata for
 * building MySQL targets, creates and updates rows in importaciones, and maintains programs and
 * their links to volcados. Every method builds a command from ConexionDB, runs it and catches its
 * own exceptions, logging them through DatosTrace.Error and returning false, 0, -1, an empty
 * DataTable or a message instead of throwing. The two multi-statement deletes wrap their work in
 * startTrans and commitTrans and roll back on failure. updatePrograma calls
 * deleteAllProgramasVolcados when a program moves to another connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.Common;



namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {
        /// <summary>
        /// Elimina una conexión en cascada
        /// </summary>
        /// <param name="id_conexion"></param>
        /// <returns></returns>
        public string deleteConexionCascada(int id_conexion)
        {
            // The result is null on success and a message when the delete is refused or fails, so
            // callers test for null rather than for a bool.
            try
            {
                // Si todavía existe algún esquema o programa que referencia la conexión,
                // avisamos en lugar de borrar.
                DbCommand ccount = ConexionDB.CreateCommand();
                // Both counts are added into one scalar. For example, 2 esquemas and 1 programa
                // give 3, and any total above zero stops the method before a transaction is
                // opened.
                ccount.CommandText = "SELECT (SELECT COUNT(*) FROM esquemas WHERE id_conexion = @id) + (SELECT COUNT(*) FROM programas WHERE id_conexion = @id)";
                ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref ccount);
                object restantes = ConexionDB.ExecuteScalar(ccount);
                // A null or DBNull scalar is read as 0, so the method goes on to delete.
                long nRestantes = (restantes == null || restantes == DBNull.Value) ? 0 : Convert.ToInt64(restantes);
                if (nRestantes > 0)
                {
                    return "La conexión tiene esquemas y/o programas asociados. Elimina o reasigna primero esos esquemas/programas (y sus volcados) antes de borrar la conexión.";
                }

                // Both deletes run in one transaction, so the parameter values and the connection
                // row are removed together or not at all.
                ConexionDB.startTrans();

                //borrado de parametros
                DbCommand c = ConexionDB.CreateCommand();
                // Parameter values are removed first, before the connection row they point to
                // through id_conexion.
                c.CommandText = "DELETE FROM conexiones_parametros_valores WHERE id_conexion = @id";
                ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref c);
                // In this file, true is passed on every statement run between startTrans and
                // commitTrans, and false on standalone statements.
                ConexionDB.ExecuteNonQuery(c, true);

                //borrado de la conexion
                DbCommand c2 = ConexionDB.CreateCommand();
                c2.CommandText = "DELETE FROM conexiones WHERE id_conexion = @id";
                ConexionDB.addParameter("@id", id_conexion, DbType.Int32, ref c2);
                ConexionDB.ExecuteNonQuery(c2, true);

                ConexionDB.commitTrans();
                return null; // borrado correcto
            }
            catch (Exception ex)
            {
                // This catch is also reached when the count query fails, before startTrans was
                // called. Any exception from rollbackTrans is swallowed, so the original error is
                // still logged and returned.
                try { ConexionDB.rollbackTrans(); } catch { }
                DatosTrace.Error("deleteConexionCascada", ex);
                // The inner exception's message is returned when there is one, otherwise the outer
                // message.
                return ex.InnerException?.Message ?? ex.Message;
            }
        }

        /// <summary>
        /// Campos de una tabla y sus tipos de la conexión
        /// </summary>
        /// <returns></returns>
        public DataTable getAllCamposViewByIdVolcado(int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Lists every field of the volcado's source table: the join on volcados keeps only
            // fields whose id_tabla matches that volcado. Because the volcado filter sits in the
            // LEFT JOIN's ON clause, fields not yet chosen still appear, with S set to 'false' and
            // a null `Nombre destino`. S is the text 'true' or 'false', not a bool.
            String s = "SELECT\n" +
            "IF(vc.id_campo IS NOT NULL, 'true', 'false') AS S,\n" +
            "c.id_campo AS Id,\n" +
            "ct.campo_tipo AS Tipo,\n" +
            "c.nombre AS `Nombre campo`,\n" +
            "vc.nombre_campo_bd AS `Nombre destino`\n" +
            "FROM\n" +
            "importador.campos AS c\n" +
            "LEFT JOIN importador.volcados_campos AS vc ON vc.id_campo = c.id_campo AND vc.id_volcado = @id_volcado\n" +
            "INNER JOIN importador.campos_tipos AS ct ON c.id_campo_tipo = ct.id_campo_tipo\n" +
            "INNER JOIN importador.volcados ON importador.volcados.id_tabla = c.id_tabla\n" +
            "WHERE\n" +
            "importador.volcados.id_volcado = @id_volcado\n" +
            "ORDER BY\n" +
            "Id ASC";
            c.CommandText = s;
            // The one @id_volcado parameter feeds both the LEFT JOIN condition and the WHERE
            // clause.
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            DataTable r;
            try
            {
                r = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                // On error the caller gets an empty table with no columns, so code that reads
                // columns by name should expect that case.
                r = new DataTable();
            }
            return r;
        }

        /// <summary>
        /// Añade un campo a un volcado
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <param name="id_campo"></param>
        /// <returns></returns>
        public bool addCampoVolcado(int id_volcado, int id_campo, string nombre_campo_bd)
        {
            // Works as an upsert in two statements. It counts the existing (id_volcado, id_campo)
            // pair, then either UPDATEs only its destination name or INSERTs a new row.
            try
            {
                DbCommand c = ConexionDB.CreateCommand();
                c.CommandText = "SELECT COUNT(*) FROM volcados_campos WHERE id_volcado = @id_volcado AND id_campo = @id_campo";
                ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref c);
                ConexionDB.addParameter("@id_campo", id_campo, System.Data.DbType.UInt32, ref c);
                // Convert.ToInt64 accepts whichever integer type the provider boxes COUNT(*) in.
                Int64 count = Convert.ToInt64(ConexionDB.ExecuteScalar(c));
                // A second command is used, and its parameters are added after the text is chosen.
                // Both branches reference the same three parameter names, so one set of
                // addParameter calls serves either statement.
                DbCommand c2 = ConexionDB.CreateCommand();
                if (count > 0)
                {
                    c2.CommandText = "UPDATE volcados_campos SET nombre_campo_bd = @nombre_campo_bd WHERE id_volcado = @id_volcado AND id_campo = @id_campo";
                }
                else
                {
                    c2.CommandText = "INSERT INTO volcados_campos (id_volcado, id_campo, nombre_campo_bd) VALUES(@id_volcado, @id_campo, @nombre_campo_bd)";
                }
                ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref c2);
                ConexionDB.addParameter("@id_campo", id_campo, System.Data.DbType.UInt32, ref c2);
                ConexionDB.addParameter("@nombre_campo_bd", nombre_campo_bd, DbType.String, ref c2);
                ConexionDB.ExecuteNonQuery(c2, false);
                // True means the statement ran without an exception, whatever the number of rows
                // affected.
                return true;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies every field of the volcado's source table into volcados_campos in one multi-row
        /// INSERT. Each field's own name becomes its destination name. The result is true only when
        /// the server reports affected rows.
        /// </summary>
        public bool addAllCamposVolcado(int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            String s = "SELECT\n" +
                        "v.id_volcado,\n" +
                        "c.id_campo,\n" +
                        "c.nombre\n" +
                        "FROM\n" +
                        "volcados AS v\n" +
                        "INNER JOIN tablas AS t ON v.id_tabla = t.id_tabla\n" +
                        "INNER JOIN campos AS c ON c.id_tabla = t.id_tabla\n" +
                        "WHERE\n" +
                        "v.id_volcado = @id_volcado";
            c.CommandText = s;
            ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref c);
            String campos_valores;
            try
            {
                DataTable rs1 = ConexionDB.ExecuteDataTable(c);
                campos_valores = "VALUES ";
                int i = 0;
                // Each row appends one tuple. For volcado 3 with fields 7 and 9 the text becomes
                // "VALUES (3,7,@nombre0),(3,9,@nombre1),". The ids come from the query result, and
                // only the names are bound as parameters.
                foreach (DataRow row in rs1.Rows)
                {
                    campos_valores += "(" + row["id_volcado"].ToString() + "," + row["id_campo"].ToString() + ",@nombre" + i + "),";
                    // The numbered name parameters are added to command c, which is reused below
                    // for the INSERT, so they must go on c and not on a new command.
                    ConexionDB.addParameter("@nombre" + i, row["nombre"].ToString(), DbType.String, ref c);
                    i++;
                }
                // Removes the trailing comma. With no rows, "VALUES " loses its trailing space and
                // the INSERT has no tuples, so it fails and the catch below returns false.
                campos_valores = campos_valores.Substring(0, campos_valores.Length - 1);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            // ON DUPLICATE KEY UPDATE assigns id_volcado its own value. A tuple that collides with
            // an existing key raises no error and leaves that row's nombre_campo_bd as it was,
            // while new fields are inserted.
            s = "INSERT INTO volcados_campos (id_volcado, id_campo, nombre_campo_bd)\n " + campos_valores + " ON DUPLICATE KEY UPDATE id_volcado = id_volcado";
            c.CommandText = s;
            try
            {
                if (ConexionDB.ExecuteNonQuery(c, false) > 0) return true; else return false;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Borra todos los campos del volcado
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public bool deleteAllCamposVolcado(int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Deletes every field selection of the volcado. The method returns true whenever the
            // statement runs, even if the volcado had no fields.
            c.CommandText = "DELETE FROM volcados_campos WHERE\n id_volcado = @id_volcado";
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            try { ConexionDB.ExecuteNonQuery(c, false); }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Borra un campo del volcado
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <param name="id_campo"></param>
        /// <returns></returns>
        public bool deleteCampoVolcado(int id_volcado, int id_campo)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Returns true even when the pair was not present, and false only when an exception
            // was logged.
            c.CommandText = "DELETE FROM volcados_campos WHERE\n id_volcado = @id_volcado AND id_campo = @id_campo";
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_campo", id_campo, DbType.UInt32, ref c);
            try { ConexionDB.ExecuteNonQuery(c, false); }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Obtiene los campos de tipos para la comparacion con el servidor MySQL
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public DataTable getCamposTiposMySQLByIdVolcado(int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // The key, length and decimals column names are kept in locals and concatenated into
            // the SQL, so renaming a column means changing only these strings.
            string columnaPK = "is_pk";
            string columnaLongitud = "longitud";
            string columnaDecimales = "decimales";
            // IsKey is the text 'true' or 'false' derived from is_pk = 1. The longitud column is
            // chosen by ctm.is_longitud_t: 1 returns c.longitud (for example 255), any other
            // non-null value returns c.decimales, and NULL returns NULL.
            String s = "SELECT\n" +
            "IF(c." + columnaPK + " = 1, 'true', 'false') AS `IsKey`,\n" +
            "ctm.campo_tipo,\n" +
            "IF(ctm.is_longitud_t IS NOT NULL, IF(ctm.is_longitud_t = 1, c." + columnaLongitud + ", c." + columnaDecimales + "), NULL) AS longitud,\n" +
            "ctm.decimales,\n" +
            "vc.nombre_campo_bd,\n" +
            "n.tabla AS tabla_normalizacion,\n" +
            "n.campo_pk,\n" +
            "n.campo_valor\n" +
            "FROM\n" +
            "campos AS c\n" +
            "INNER JOIN campos_tipos AS ct ON c.id_campo_tipo = ct.id_campo_tipo\n" +
            "INNER JOIN campos_tipo_mysql AS ctm ON ct.id_campo_tipo_mysql = ctm.id_campo_tipo_mysql\n" +
            "INNER JOIN volcados_campos AS vc ON vc.id_campo = c.id_campo\n" +
            "LEFT JOIN normalizacion AS n ON c.id_normalizacion = n.id_normalizacion\n" +
            "WHERE\n" +
            "vc.id_volcado = @id_volcado\n" +
            "ORDER BY c.orden_pk, c.id_campo";
            // Rows sort by orden_pk, with ties broken by id_campo. This keeps key columns in their
            // declared order for consumers that build keys from this sequence.
            c.CommandText = s;
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            DataTable result;
            try
            {
                result = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                // On error the result is an empty table with no columns.
                result = new DataTable();
            }
            return result;
        }

        /// <summary>
        /// Crea un registro de importacion
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public ulong CrearImportacion(int id_volcado, int? id_programa = null, bool forzarManual = false)
        {
            // The result is the new id_importacion, or 0 when anything fails.
            DbCommand c = ConexionDB.CreateCommand();
            // The INSERT and LAST_INSERT_ID run as one batch on the same command. LAST_INSERT_ID
            // is per connection in MySQL, so it returns this row's id. CAST AS UNSIGNED fixes the
            // scalar's type.
            c.CommandText = "INSERT INTO importaciones (id_volcado, id_programa, id_estado, is_manual)\n VALUES(@id_volcado, @id_programa, @id_estado, @is_manual); SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            // Every new import starts in state Estados.NoIniciado. updateImportacion is used
            // afterwards to change individual columns.
            ConexionDB.addParameter("@id_estado", Estados.NoIniciado, DbType.UInt32, ref c);
            // The import is manual when forced or when no program is given. With id_programa null
            // the result is true. With id_programa 5 and forzarManual false the result is false.
            bool manual = forzarManual || (!id_programa.HasValue);
            ConexionDB.addParameter("@is_manual", manual, DbType.Boolean, ref c);
            try
            {
                // Unboxing with (ulong) succeeds only if the provider returns the value boxed as
                // ulong. Any other boxed type throws, which ends in the catch and returns 0.
                return (ulong)ConexionDB.ExecuteScalar(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return 0;
            }
        }

        /// <summary>
        /// Actualiza un campo en la tabla de importaciones
        /// </summary>
        /// <param name="id_importacion"></param>
        /// <param name="campo"></param>
        /// <param name="valor"></param>
        /// <returns></returns>
        public bool updateImportacion(ulong id_importacion, string campo, object valor)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // The column name is placed inside backticks with any backtick doubled, so it stays
            // one quoted identifier: "a`b" becomes `a``b`. A null campo is replaced by empty text.
            c.CommandText = "UPDATE importaciones SET `" + (campo ?? "").Replace("`", "``") + "` = @valor WHERE id_importacion = @id_importacion";
            // GetDbType picks the parameter type from the runtime value of valor.
            ConexionDB.addParameter("@valor", valor, ConexionDB.GetDbType(valor), ref c);
            ConexionDB.addParameter("@id_importacion", id_importacion, DbType.Int64, ref c);
            try
            {
                // True only when the provider reports at least one affected row for that
                // id_importacion.
                if (ConexionDB.ExecuteNonQuery(c, false) > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex); 
                return false;
            }
        }

        /// <summary>
        /// Obtiene los campos de tipos para la comparacion con el servidor MySQL de los campos seleccionados del volcado
        /// </summary>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public DataTable getCamposDestinoByIdVolcado(int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            string columnaPK = "is_pk";
            // Reads the same selected fields as getCamposTiposMySQLByIdVolcado. Here IsKey is the
            // raw is_pk value and there is no longitud column. It adds the catalog type name,
            // source table, schema, field name and ids, which need the extra joins on tablas and
            // esquemas. A field whose table or schema row is missing is dropped by those INNER
            // JOINs.
            String s = "SELECT\n" +
            "c." + columnaPK + " AS IsKey,\n" +
            "ctm.campo_tipo,\n" +
            "ct.campo_tipo AS tipo_catalogo,\n" +
            "t.nombre AS tabla,\n" +
            "e.nombre AS esquema,\n" +
            "c.nombre AS campo,\n" +
            "vc.nombre_campo_bd,\n" +
            "n.tabla AS tabla_normalizacion,\n" +
            "n.campo_pk,\n" +
            "n.campo_valor, \n" +
            "c.id_tabla,\n" +
            "c.id_campo\n" +
            "FROM\n" +
            "campos AS c\n" +
            "INNER JOIN campos_tipos AS ct ON c.id_campo_tipo = ct.id_campo_tipo\n" +
            "INNER JOIN campos_tipo_mysql AS ctm ON ct.id_campo_tipo_mysql = ctm.id_campo_tipo_mysql\n" +
            "INNER JOIN volcados_campos AS vc ON vc.id_campo = c.id_campo\n" +
            "INNER JOIN tablas AS t ON c.id_tabla = t.id_tabla\n" +
            "INNER JOIN esquemas AS e ON t.id_esquema = e.id_esquema\n" +
            "LEFT JOIN normalizacion AS n ON c.id_normalizacion = n.id_normalizacion\n" +
            "WHERE\n" +
            "vc.id_volcado = @id_volcado\n" +
            "ORDER BY c.orden_pk, c.id_campo";
            // The same key order applies: orden_pk first, then id_campo.
            c.CommandText = s;
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            DataTable result;
            try
            {
                result = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                result = new DataTable();
            }
            return result;
        }

        /// <summary>
        /// Devuelve el tipo MySQL (campo_tipo canónico) que corresponde a un tipo de datos del
        /// conector (p. ej. System.String) según el catálogo campos_tipos+campos_tipo_mysql.
        /// </summary>
        public DataTable getMapeoTipoMySQL(string tipoNet)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // LIMIT 1 means at most one mapping row is returned. When tipoNet is not catalogued in
            // campos_tipos, or the query fails, the result is an empty DataTable.
            c.CommandText = "SELECT ct.id_campo_tipo, ctm.campo_tipo AS tipo_mysql, ctm.is_longitud_t, ctm.decimales FROM campos_tipos ct " +
                "INNER JOIN campos_tipo_mysql ctm ON ct.id_campo_tipo_mysql = ctm.id_campo_tipo_mysql " +
                "WHERE ct.campo_tipo = @t LIMIT 1";
            ConexionDB.addParameter("@t", tipoNet, DbType.String, ref c);
            try { return ConexionDB.ExecuteDataTable(c); }
            catch (Exception ex) { DatosTrace.Error("getMapeoTipoMySQL", ex); return new DataTable(); }
        }

        /// <summary>
        /// Reapunta el id_campo_tipo del campo origen de un volcado al tipo catalogado dado.
        /// Solo toca el tipo de datos del campo.
        /// </summary>
        public int actualizarTipoCampoCatalogo(int id_volcado, string campoOrigen, string tipoNet)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Solo se asigna si el tipo existe: si no existe en campos_tipos el UPDATE deja el tipo
            // original intacto en lugar de propagar un NULL (mantiene el almacén íntegro).
            c.CommandText = "UPDATE campos c INNER JOIN volcados_campos vc ON vc.id_campo = c.id_campo " +
                "SET c.id_campo_tipo = (SELECT id_campo_tipo FROM campos_tipos WHERE campo_tipo = @t LIMIT 1) " +
                "WHERE vc.id_volcado = @idv AND c.nombre = @campo " +
                "AND (SELECT id_campo_tipo FROM campos_tipos WHERE campo_tipo = @t LIMIT 1) IS NOT NULL";
            ConexionDB.addParameter("@t", tipoNet, DbType.String, ref c);
            ConexionDB.addParameter("@idv", id_volcado, DbType.Int32, ref c);
            ConexionDB.addParameter("@campo", campoOrigen, DbType.String, ref c);
            // Returns the number of rows changed. That is 0 when tipoNet is not catalogued or no
            // selected field has that name, and -1 when an exception was logged.
            try { return ConexionDB.ExecuteNonQuery(c, false); }
            catch (Exception ex) { DatosTrace.Error("actualizarTipoCampoCatalogo", ex); return -1; }
        }

        /// <summary>
        /// Obtiene los volcados definidos para un programa de forma manual
        /// </summary>
        /// <param name="id_programa"></param>
        /// <returns></returns>
        public DataTable getProgramasVolcadosByPrograma(int id_programa)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // The id goes into the SQL text as its decimal digits instead of as a parameter. Rows
            // come in execution order: by orden, then by id_volcado when orden is equal. The
            // incremental columns are aliased with the autoincremental_ names that callers read.
            string s = "SELECT v.id_volcado, v.orden, v.incremental_campo AS autoincremental_campo, v.incremental_tabla AS autoincremental_tabla, v.tabla_verificar, v.campo_union, v.tabla_destino, v.esquema_destino FROM programas_volcados AS pv INNER JOIN volcados AS v ON pv.id_volcado = v.id_volcado WHERE pv.id_programa = " + id_programa.ToString() + " ORDER BY v.orden ASC, v.id_volcado ASC";
            c.CommandText = s;
            DataTable data;
            try
            {
                data = ConexionDB.ExecuteDataTable(c);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                data = new DataTable();
            }
            return data;
        }

        /// <summary>
        /// Obtiene los volcados seleccionados de un programa por id_programa
        /// </summary>
        /// <param name="id_programa"></param>
        /// <returns></returns>
        public DataTable getProgramasVolcadosSeleccionadosByPrograma(int id_programa)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Lists every volcado defined on any table of any schema of the program's connection.
            // S marks those already linked to this program in programas_volcados, because that
            // LEFT JOIN carries the program id in its ON clause.
            string s = "SELECT\n" +
                "IF(pv.id_programa IS NOT NULL, 'true', 'false') AS S,\n" +
                "v.id_volcado AS `Id`,\n" +
                "e.nombre AS `E. origen`,\n" +
                "t.nombre AS `T. origen`,\n" +
                "v.esquema_destino AS `E. destino`,\n" +
                "v.tabla_destino AS `T. destino`,\n" +
                "IF(v.borrado_previo = 1, 'Sí', '') AS `Borrado previo`,\n" +
                "v.orden AS `Orden`,\n" +
                "IF(IFNULL(v.incremental_campo,'') <> '', 'Sí', '') AS `Incremental`,\n" +
                "LEFT(IFNULL(v.condicion_origen,''), 60) AS `Condición`\n" +
                "FROM\n" +
                "programas AS p\n" +
                "INNER JOIN conexiones AS c ON p.id_conexion = c.id_conexion\n" +
                "INNER JOIN esquemas AS e ON e.id_conexion = c.id_conexion\n" +
                "INNER JOIN tablas AS t ON t.id_esquema = e.id_esquema\n" +
                "INNER JOIN volcados AS v ON v.id_tabla = t.id_tabla\n" +
                "LEFT JOIN programas_volcados AS pv ON pv.id_volcado = v.id_volcado AND pv.id_programa = p.id_programa\n" +
                "WHERE\n" +
                "p.id_programa = @id_programa";
            c.CommandText = s;
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            DataTable data;
            try
            {
                data = ConexionDB.ExecuteDataTable(c);
                // Turns the text S into a real bool column. A new S_ column is filled, the old S
                // is removed, and S_ is moved to the first position and renamed. The rename must
                // come after Remove, because a DataTable cannot hold two columns named S.
                data.Columns.Add("S_", typeof(bool));
                foreach (DataRow row in data.Rows)
                {
                    // bool.Parse accepts 'true' and 'false' in any case. Any other text throws,
                    // and the catch then returns an empty table.
                    row["S_"] = bool.Parse(row["S"].ToString());
                }
                data.Columns.Remove("S");
                data.Columns["S_"].SetOrdinal(0);
                data.Columns["S_"].ColumnName = "S";
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                data = new DataTable();
            }
            return data;
        }

        /// <summary>
        /// Inserts one program with its schedule, intraday window, procedure and execution server.
        /// id_programa is written explicitly, including when it is null. The result is true only
        /// when the provider reports an inserted row.
        /// </summary>
        public bool addPrograma(string nombre, DateTime fh_inicio, bool habilitado, int id_conexion, int id_periocidad, bool ejecutar_proc_siempre, int id_servidor_ejecucion, bool is_verificacion, string procedimiento = null, DateTime? fh_fin = null, int? intradiario_intervalo_minutos = null, TimeSpan? intradiario_hora_desde = null, TimeSpan? intradiario_hora_hasta = null, int? id_programa = null)
        {
            DbCommand c = ConexionDB.CreateCommand();
            string columnaPeriodicidad = "id_periodicidad";
            // The periodicity column name comes from a local, while its parameter keeps the name
            // @id_periocidad. The SQL text and the addParameter call must use the same spelling.
            c.CommandText = "INSERT INTO programas (id_programa, nombre, fh_inicio, fh_fin, habilitado, id_conexion, " + columnaPeriodicidad + ", intradiario_intervalo_minutos, intradiario_hora_desde, intradiario_hora_hasta, procedimiento, ejecutar_proc_siempre, id_servidor_ejecucion, is_verificacion)\n VALUES(@id_programa, @nombre, @fh_inicio, @fh_fin, @habilitado, @id_conexion, @id_periocidad, @intradiario_intervalo_minutos, @intradiario_hora_desde, @intradiario_hora_hasta, @procedimiento, @ejecutar_proc_siempre, @id_servidor_ejecucion, @is_verificacion)";
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            ConexionDB.addParameter("@nombre", nombre, DbType.String, ref c);
            ConexionDB.addParameter("@fh_inicio", fh_inicio, System.Data.DbType.DateTime, ref c);
            ConexionDB.addParameter("@fh_fin", fh_fin, System.Data.DbType.DateTime, ref c);
            ConexionDB.addParameter("@habilitado", habilitado, DbType.Boolean, ref c);
            ConexionDB.addParameter("@id_conexion", id_conexion, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_periocidad", id_periocidad, DbType.UInt32, ref c);
            ConexionDB.addParameter("@intradiario_intervalo_minutos", intradiario_intervalo_minutos, DbType.UInt32, ref c);
            ConexionDB.addParameter("@intradiario_hora_desde", intradiario_hora_desde, DbType.Time, ref c);
            ConexionDB.addParameter("@intradiario_hora_hasta", intradiario_hora_hasta, DbType.Time, ref c);
            ConexionDB.addParameter("@procedimiento", procedimiento, DbType.String, ref c);
            ConexionDB.addParameter("@ejecutar_proc_siempre", ejecutar_proc_siempre, DbType.Boolean, ref c);
            ConexionDB.addParameter("@id_servidor_ejecucion", id_servidor_ejecucion, DbType.UInt32, ref c);
            ConexionDB.addParameter("@is_verificacion", is_verificacion, DbType.Boolean, ref c);
            try { if (ConexionDB.ExecuteNonQuery(c, false) > 0)return true; else return false; }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return false;} 
        }

        /// <summary>
        /// old_id selects the row to change. id_programa is the value written into id_programa, so
        /// the update can give the program a new key.
        /// </summary>
        public bool updatePrograma(int old_id, string nombre, DateTime fh_inicio, bool habilitado, int id_conexion, int id_periocidad, bool ejecutar_proc_siempre, int id_servidor_ejecucion, bool is_verificacion ,string procedimiento = null, DateTime? fh_fin = null, int? intradiario_intervalo_minutos = null, TimeSpan? intradiario_hora_desde = null, TimeSpan? intradiario_hora_hasta = null, int? id_programa = null)
        {
            // Compruebo si se ha cambiado la conexion para borrar los volcados
            DbCommand c = ConexionDB.CreateCommand();
            // The stored connection is read first, so it can be compared with the new id_conexion
            // before anything is written.
            c.CommandText = "SELECT id_conexion FROM programas WHERE id_programa = @old_id";
            ConexionDB.addParameter("@old_id", old_id, DbType.UInt32, ref c);
            int current_id_conexion;
            try
            {
                // If the lookup throws or its value does not parse as an int, the method returns
                // false before any change is made.
                current_id_conexion = int.Parse(ConexionDB.ExecuteScalar(c).ToString());
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            // When the connection changes, every link of old_id in programas_volcados is deleted
            // first. The volcados offered to a program come from its connection's tables, as in
            // the queries above. If that delete fails, the UPDATE is not attempted.
            if (current_id_conexion != id_conexion)
            {
                if (deleteAllProgramasVolcados(old_id) == false)
                {
                    return false;
                }
            }
            // Similar a addPrograma pero actualizamos en vez de añadir
            c = ConexionDB.CreateCommand();
            string columnaPeriodicidad = "id_periodicidad";
            c.CommandText = "UPDATE programas SET id_programa = @id_programa, nombre = @nombre, fh_inicio = @fh_inicio, fh_fin = @fh_fin,\n" +
                            "habilitado = @habilitado, id_conexion = @id_conexion, " + columnaPeriodicidad + " = @id_periocidad,\n" +
                            "intradiario_intervalo_minutos = @intradiario_intervalo_minutos, intradiario_hora_desde = @intradiario_hora_desde,\n" +
                            "intradiario_hora_hasta = @intradiario_hora_hasta, procedimiento = @procedimiento, ejecutar_proc_siempre = @ejecutar_proc_siempre,\n" +
                            "id_servidor_ejecucion = @id_servidor_ejecucion, is_verificacion = @is_verificacion WHERE id_programa = @old_id";
            // The WHERE clause uses @old_id, while SET writes @id_programa. Links were removed
            // under old_id above, before any renumbering.
            ConexionDB.addParameter("@old_id", old_id, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            ConexionDB.addParameter("@nombre", nombre, DbType.String, ref c);
            ConexionDB.addParameter("@fh_inicio", fh_inicio, System.Data.DbType.DateTime, ref c);
            ConexionDB.addParameter("@fh_fin", fh_fin, System.Data.DbType.DateTime, ref c);
            ConexionDB.addParameter("@habilitado", habilitado, DbType.Boolean, ref c);
            ConexionDB.addParameter("@id_conexion", id_conexion, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_periocidad", id_periocidad, DbType.UInt32, ref c);
            ConexionDB.addParameter("@intradiario_intervalo_minutos", intradiario_intervalo_minutos, DbType.UInt32, ref c);
            ConexionDB.addParameter("@intradiario_hora_desde", intradiario_hora_desde, DbType.Time, ref c);
            ConexionDB.addParameter("@intradiario_hora_hasta", intradiario_hora_hasta, DbType.Time, ref c);
            ConexionDB.addParameter("@procedimiento", procedimiento, DbType.String, ref c);
            ConexionDB.addParameter("@ejecutar_proc_siempre", ejecutar_proc_siempre, DbType.Boolean, ref c);
            ConexionDB.addParameter("@id_servidor_ejecucion", id_servidor_ejecucion, System.Data.DbType.Int32, ref c);
            ConexionDB.addParameter("@is_verificacion", is_verificacion, DbType.Boolean, ref c);
            // True only when the provider reports an affected row.
            try { if (ConexionDB.ExecuteNonQuery(c, false) > 0) return true; else return false; }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        public bool deletePrograma(int id_programa)
        {
            // Limpia las dependencias que referencian el programa: programas_volcados,
            // importaciones y log_verificaciones.
            try
            {
                // Order inside one transaction: links in programas_volcados are deleted, then rows
                // in importaciones and log_verificaciones are detached by setting id_programa to
                // NULL, which keeps those rows. The program row is deleted last, once nothing
                // references it.
                ConexionDB.startTrans();
                DbCommand c = ConexionDB.CreateCommand();
                c.CommandText = "DELETE FROM programas_volcados WHERE id_programa = @id";
                ConexionDB.addParameter("@id", id_programa, DbType.Int32, ref c);
                ConexionDB.ExecuteNonQuery(c, true);
                DbCommand c2 = ConexionDB.CreateCommand();
                c2.CommandText = "UPDATE importaciones SET id_programa = NULL WHERE id_programa = @id";
                ConexionDB.addParameter("@id", id_programa, DbType.Int32, ref c2);
                ConexionDB.ExecuteNonQuery(c2, true);
                DbCommand c3 = ConexionDB.CreateCommand();
                c3.CommandText = "UPDATE log_verificaciones SET id_programa = NULL WHERE id_programa = @id";
                ConexionDB.addParameter("@id", id_programa, DbType.Int32, ref c3);
                ConexionDB.ExecuteNonQuery(c3, true);
                DbCommand c4 = ConexionDB.CreateCommand();
                c4.CommandText = "DELETE FROM programas WHERE id_programa = @id";
                ConexionDB.addParameter("@id", id_programa, DbType.Int32, ref c4);
                ConexionDB.ExecuteNonQuery(c4, true);
                ConexionDB.commitTrans();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure rolls back all four statements. An exception from the rollback
                // itself is swallowed, so the original error is logged and the method returns
                // false.
                try { ConexionDB.rollbackTrans(); } catch { }
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Añade un volcado a un programa
        /// </summary>
        /// <param name="id_programa"></param>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public bool addProgramaVolcado(int id_programa, int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "INSERT INTO programas_volcados (id_programa, id_volcado) VALUES(@id_programa, @id_volcado)";
            ConexionDB.addParameter("@id_programa", id_programa, System.Data.DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref c);
            try
            {
                // True only when the link row was inserted. An exception from the INSERT is logged
                // and gives false.
                if (ConexionDB.ExecuteNonQuery(c, false) > 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Borra un volcado de un programa
        /// </summary>
        /// <param name="id_programa"></param>
        /// <param name="id_volcado"></param>
        /// <returns></returns>
        public bool deleteProgramaVolcado(int id_programa, int id_volcado)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "DELETE FROM programas_volcados WHERE\n id_programa = @id_programa AND id_volcado = @id_volcado";
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            ConexionDB.addParameter("@id_volcado", id_volcado, DbType.UInt32, ref c);
            // Returns true even when the pair was not linked, and false only when an exception was
            // logged.
            try { ConexionDB.ExecuteNonQuery(c, false); }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Borra todos los volcados declarados en un programa
        /// </summary>
        /// <param name="id_programa"></param>
        /// <returns></returns>
        public bool deleteAllProgramasVolcados(int id_programa)
        {
            DbCommand c = ConexionDB.CreateCommand();
            c.CommandText = "DELETE FROM programas_volcados WHERE\n id_programa = @id_programa";
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            // Also called by updatePrograma when a program changes connection. It returns true
            // even when the program had no links.
            try { ConexionDB.ExecuteNonQuery(c, false); }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Añade todos los volcados correspondientes a la conexión del programa
        /// </summary>
        /// <param name="id_programa"></param>
        /// <returns></returns>
        public bool addAllProgramasVolcados(int id_programa)
        {
            DbCommand c = ConexionDB.CreateCommand();
            // Links the program to every volcado on any table of any schema of its connection. For
            // example, with volcados 4, 5 and 6 on that connection and 5 already linked, 4 and 6
            // are added. ON DUPLICATE KEY UPDATE makes an already linked pair raise no error.
            String s = "INSERT INTO programas_volcados (id_programa, id_volcado)\n" +
                "(SELECT\n" +
                "p.id_programa,\n" +
                "v.id_volcado\n" +
                "FROM\n" +
                "volcados AS v\n" +
                "INNER JOIN tablas AS t ON v.id_tabla = t.id_tabla\n" +
                "INNER JOIN esquemas AS e ON t.id_esquema = e.id_esquema\n" +
                "INNER JOIN conexiones AS c ON e.id_conexion = c.id_conexion\n" +
                "INNER JOIN programas AS p ON p.id_conexion = c.id_conexion AND p.id_programa = @id_programa)\n" +
                "ON DUPLICATE KEY UPDATE id_volcado = VALUES(id_volcado)";
            c.CommandText = s;
            ConexionDB.addParameter("@id_programa", id_programa, DbType.UInt32, ref c);
            try
            {
                // Returns false when nothing was affected, for example when the connection has no
                // volcados or the program id does not exist.
                if (ConexionDB.ExecuteNonQuery(c, false) > 0) return true; else return false;
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }
    }
}
