/*
 * Provides data access for the importer's work database through the shared ConexionDB helper. Most
 * methods build a DbCommand, bind its parameters by name, run it, and turn any exception into a
 * logged error plus a neutral result (false, an empty DataTable or a message string) instead of
 * throwing. The read methods list the schemas, tables and dumps (volcados) of a connection. The
 * write methods create, renumber and delete dumps, and keep a per-table metadata cache up to date
 * with an upsert. AsegurarEsquemaTrabajo and RevisarEsquemaTrabajo both load the same embedded SQL
 * script: the first runs it, and the second compares the table names it declares with those in the
 * current database. The dependency and cascade methods find referencing tables from
 * information_schema foreign keys at run time, and the cascade delete runs all its statements
 * between startTrans and commitTrans, or rollbackTrans on error.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ImportadorBD.Datos
{
    public partial class ConexionServidor
    {
        /// <summary>
        /// Elimina los esquemas de una determinada conexión.
        /// </summary>
        public bool deleteAllEsquemas(int id_conexion)
        {
            // Stays 0 unless the delete runs; the result is true only when at least one esquemas
            // row of the connection was removed.
            int nfilas = 0;
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            comm.CommandText = "DELETE\nFROM\n\tesquemas\nWHERE\n\tid_conexion = @id_conexion";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.UInt64;
            p.ParameterName = "@id_conexion";
            p.Value = id_conexion;
            comm.Parameters.Add(p);
            try
            {
                // The returned value is used as the number of deleted rows.
                nfilas = this.ConexionDB.ExecuteNonQuery(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            // A connection with no schemas deletes zero rows and returns false, the same value
            // returned when the command throws.
            if (nfilas > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Obtiene los esquemas de una determinada conexión que tengan al menos una tabla con uno o más campos definidos.
        /// </summary>
        /// <param name="id_conexion">Id de la conexión de la que se extraen los esquemas</param>
        public System.Data.DataTable getEsquemasConCampos(int id_conexion)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The inner joins keep only schemas that reach at least one field through a table, and
            // they produce one row per field. GROUP BY e.id_esquema folds these back to one row
            // per schema. For example, a schema with two tables of three fields each gives six
            // join rows and one result row.
            comm.CommandText = "SELECT\n\te.*\nFROM\n\tesquemas AS e\nINNER JOIN tablas AS t ON t.id_esquema = e.id_esquema\nINNER JOIN campos AS c ON c.id_tabla = t.id_tabla\nWHERE\ne.id_conexion = @id_conexion\nGROUP BY\n\te.id_esquema";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_conexion";
            p.Value = id_conexion;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                // On error the caller gets an empty table with no columns rather than null, so
                // iterating its rows is a no-op.
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Obtiene los esquemas que tienen al menos una tabla en una determinada conexión.
        /// </summary>
        public System.Data.DataTable getEsquemasConTablas(int id_conexion)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The only join is to tablas, so a schema counts as soon as it owns one table, whether
            // or not that table has fields. The grouping again gives one row per schema.
            comm.CommandText = "SELECT\n\te.*\nFROM\n\tesquemas AS e\nINNER JOIN tablas AS t ON t.id_esquema = e.id_esquema\nWHERE\n   e.id_conexion = @id_conexion\nGROUP BY\n\te.id_esquema";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_conexion";
            p.Value = id_conexion;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Obtiene las tablas de un esquema (cuyo identificador sea 'id_esquema') con el número de volcados de cada una
        /// </summary>
        public System.Data.DataTable getTablasConVolcado(int id_esquema)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The LEFT JOIN keeps tables that have no dumps. COUNT(v.id_volcado) skips the NULLs
            // those rows produce, so such a table shows n_volcados 0 rather than 1. A table with
            // three dumps shows 3. Rows are sorted by esquema_sql, then by table name.
            comm.CommandText = "SELECT\n\tt.id_tabla, t.nombre, t.id_esquema, t.esquema_sql, t.es_vista, COUNT(v.id_volcado) AS n_volcados\nFROM\n\ttablas AS t\n\tLEFT JOIN volcados AS v ON v.id_tabla = t.id_tabla\nWHERE\n   t.id_esquema = @id_esquema\nGROUP BY\n\tt.id_tabla, t.nombre, t.id_esquema, t.esquema_sql, t.es_vista\nORDER BY\n\tt.esquema_sql, t.nombre";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_esquema";
            p.Value = id_esquema;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                // A query failure yields an empty column-less table, so callers cannot tell it
                // from a schema with no tables.
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Crea o actualiza (idempotente) el esquema de trabajo del importador en el
        /// MySQL de destino, usando el script embebido (esquema_trabajo.sql).
        /// </summary>
        /// <returns>"" si todo va bien, o el mensaje de error.</returns>
        public string AsegurarEsquemaTrabajo()
        {
            string script;
            try
            {
                // Manifest resource names carry a namespace and folder prefix, so the script is
                // found by a case-insensitive suffix match, and the first name that matches wins.
                Assembly asm = Assembly.GetExecutingAssembly();
                string resource = null;
                foreach (string r in asm.GetManifestResourceNames())
                {
                    if (r.EndsWith("esquema_trabajo.sql", StringComparison.OrdinalIgnoreCase)) { resource = r; break; }
                }
                // This is returned without logging. Any non-empty return means failure, because
                // success is the empty string.
                if (resource == null) return "No se encontró el recurso esquema_trabajo.sql.";
                // The whole script is read into memory as one string before anything is sent to
                // the server.
                using (Stream st = asm.GetManifestResourceStream(resource))
                using (StreamReader sr = new StreamReader(st)) { script = sr.ReadToEnd(); }
            }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return "Error leyendo el recurso: " + ex.Message; }

            try
            {
                DbCommand comm = this.ConexionDB.CreateCommand();
                // The entire script goes out as a single command, so it relies on the provider
                // running several semicolon-separated statements in one call. The 600-second
                // timeout allows a long creation or seeding run.
                comm.CommandText = script;
                comm.CommandTimeout = 600;
                this.ConexionDB.ExecuteNonQuery(comm);
                // An empty string is the success signal callers are expected to test for.
                return "";
            }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return "Error creando el esquema de trabajo: " + (ex.InnerException ?? ex).Message; }
        }

        /// <summary>
        /// Compara las tablas del esquema que define el recurso con las que existen
        /// realmente en el destino, para informar de cuantas quedan por crear.
        /// </summary>
        public string RevisarEsquemaTrabajo()
        {
            // Loads the same embedded script as AsegurarEsquemaTrabajo. Here a read failure is
            // returned as text without being logged, and the result is always a human-readable
            // report, whether it succeeds or fails.
            string script;
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string resource = null;
                foreach (string r in asm.GetManifestResourceNames())
                { if (r.EndsWith("esquema_trabajo.sql", StringComparison.OrdinalIgnoreCase)) { resource = r; break; } }
                if (resource == null) return "No se encontró el recurso esquema_trabajo.sql.";
                using (Stream st = asm.GetManifestResourceStream(resource))
                using (StreamReader sr = new StreamReader(st)) { script = sr.ReadToEnd(); }
            }
            catch (Exception ex) { return "Error leyendo el recurso: " + ex.Message; }

            try
            {
                // Only tables written as CREATE TABLE IF NOT EXISTS followed by a backtick-quoted
                // name are detected. For example, "CREATE TABLE IF NOT EXISTS `tabla_a` (" yields
                // tabla_a, while an unquoted name or a plain CREATE TABLE is not counted.
                Regex rx = new Regex(@"CREATE TABLE IF NOT EXISTS `([^`]+)`", RegexOptions.IgnoreCase);
                List<string> esperados = new List<string>();
                // Names are kept in script order and are not deduplicated, so a table declared
                // twice counts twice as expected.
                foreach (Match m in rx.Matches(script)) esperados.Add(m.Groups[1].Value);
                // A script with no matching statements ends the check here, before any query
                // reaches the server.
                if (esperados.Count == 0) return "No se detectaron tablas en el recurso.";

                HashSet<string> existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                DbCommand c = this.ConexionDB.CreateCommand();
                // DATABASE() is the schema selected on this connection, so only tables in that
                // schema count as existing. The HashSet compares names case-insensitively.
                c.CommandText = "SELECT table_name FROM information_schema.TABLES WHERE table_schema = DATABASE()";
                DataTable dt = this.ConexionDB.ExecuteDataTable(c);
                foreach (DataRow r in dt.Rows) existentes.Add(r[0].ToString());

                List<string> faltan = new List<string>();
                int presentes = 0;
                // Each expected name is either present or missing. For example, 5 expected names
                // with 3 found give presentes 3 and a faltan list of the other 2.
                foreach (string t in esperados) { if (existentes.Contains(t)) presentes++; else faltan.Add(t); }

                // The report lists counts first, then either the missing names or a line stating
                // that all are present.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Esquema de trabajo (importador) en el destino:");
                sb.AppendLine("  Tablas esperadas : " + esperados.Count);
                sb.AppendLine("  Presentes        : " + presentes);
                sb.AppendLine("  Faltan           : " + faltan.Count);
                sb.AppendLine();
                if (faltan.Count > 0)
                {
                    sb.AppendLine("Tablas que FALTAN (se crearían al pulsar Crear/Actualizar):");
                    foreach (string t in faltan) sb.AppendLine("  - " + t);
                }
                else
                {
                    sb.AppendLine("Todas las tablas están presentes. 'Crear/Actualizar' solo sembraría catálogos que falten (idempotente).");
                }
                return sb.ToString();
            }
            catch (Exception ex) { return "Error revisando el esquema: " + (ex.InnerException ?? ex).Message; }
        }

        // ---------- caché de metadatos ----------

        /// <summary>Crea (idempotente) la tabla cache_metadatos_tabla.</summary>
        public void asegurarCacheMetadatos()
        {
            // CREATE TABLE IF NOT EXISTS leaves an existing cache table exactly as it is, even if
            // its columns differ from this definition. The foreign key's ON DELETE CASCADE removes
            // a cache row when its tablas row is deleted. Errors are only logged, and the caller
            // gets no result.
            DbCommand c = this.ConexionDB.CreateCommand();
            c.CommandText = "CREATE TABLE IF NOT EXISTS cache_metadatos_tabla (\n" +
                "  id_tabla INT NOT NULL PRIMARY KEY,\n" +
                "  n_filas BIGINT NULL, n_campos INT NULL,\n" +
                "  campos_tipo TEXT NULL, pks VARCHAR(1000) NULL, uniques VARCHAR(2000) NULL,\n" +
                "  campos_fecha TEXT NULL, campos_identity VARCHAR(1000) NULL, campos_now VARCHAR(1000) NULL,\n" +
                "  tiene_trigger TINYINT NULL, fks_salientes TEXT NULL, fks_entrantes TEXT NULL,\n" +
                "  fh_actualizado DATETIME NULL,\n" +
                "  CONSTRAINT fk_cachemeta_tabla FOREIGN KEY (id_tabla) REFERENCES tablas(id_tabla) ON DELETE CASCADE\n" +
                ") DEFAULT CHARSET=latin1;";
            try { this.ConexionDB.ExecuteNonQuery(c); } catch (Exception ex) { DatosTrace.Error(ex.Message, ex); }
        }

        /// <summary>Devuelve la caché de metadatos para todas las tablas de una conexión
        /// (id_tabla + valores en null si no hay caché de esa tabla).</summary>
        public System.Data.DataTable getMetadatosCacheByConexion(int id_conexion)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The query starts from every table of the connection's schemas. The LEFT JOIN adds
            // the cache row on its id_tabla primary key, so each table appears once, with NULL in
            // every cache column when it has not been cached yet.
            comm.CommandText = "SELECT t.id_tabla, m.n_filas, m.n_campos, m.campos_tipo, m.pks, m.uniques, m.campos_fecha,\n" +
                "       m.campos_identity, m.campos_now, m.tiene_trigger, m.fks_salientes, m.fks_entrantes, m.fh_actualizado\nFROM tablas t\nINNER JOIN esquemas e ON e.id_esquema = t.id_esquema\nLEFT JOIN cache_metadatos_tabla m ON m.id_tabla = t.id_tabla\nWHERE e.id_conexion = @id_conexion";
            DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_conexion";
            p.Value = id_conexion;
            comm.Parameters.Add(p);
            // On failure an empty, column-less table is returned after logging.
            try { return this.ConexionDB.ExecuteDataTable(comm); }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return new System.Data.DataTable(); }
        }

        /// <summary>Inserta o reemplaza (ON DUPLICATE KEY) la caché de una tabla.</summary>
        public bool upsertMetadatosCache(int id_tabla, long n_filas, int n_campos, string campos_tipo,
            string pks, string uniques, string campos_fecha, string campos_identity, string campos_now,
            bool tiene_trigger, string fks_salientes, string fks_entrantes)
        {
            DbCommand c = this.ConexionDB.CreateCommand();
            // id_tabla is the cache table's primary key, so the first call for a table inserts a
            // row and later calls overwrite every column. Both paths stamp fh_actualizado with
            // NOW(). Each named parameter appears twice in the text but is bound once.
            c.CommandText = "INSERT INTO cache_metadatos_tabla (id_tabla, n_filas, n_campos, campos_tipo, pks, uniques, campos_fecha, campos_identity, campos_now, tiene_trigger, fks_salientes, fks_entrantes, fh_actualizado)" +
                "\nVALUES(@id_tabla,@n_filas,@n_campos,@campos_tipo,@pks,@uniques,@campos_fecha,@campos_identity,@campos_now,@tiene_trigger,@fks_salientes,@fks_entrantes,NOW())" +
                "\nON DUPLICATE KEY UPDATE n_filas=@n_filas, n_campos=@n_campos, campos_tipo=@campos_tipo, pks=@pks, uniques=@uniques," +
                " campos_fecha=@campos_fecha, campos_identity=@campos_identity, campos_now=@campos_now, tiene_trigger=@tiene_trigger, fks_salientes=@fks_salientes, fks_entrantes=@fks_entrantes, fh_actualizado=NOW();";
            // Parameters are matched by name, so the order in which they are added does not have
            // to follow the column list.
            ConexionDB.addParameter("@id_tabla", id_tabla, System.Data.DbType.Int32, ref c);
            ConexionDB.addParameter("@n_filas", n_filas, System.Data.DbType.Int64, ref c);
            ConexionDB.addParameter("@n_campos", n_campos, System.Data.DbType.Int32, ref c);
            ConexionDB.addParameter("@campos_tipo", campos_tipo, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@pks", pks, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@uniques", uniques, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@campos_fecha", campos_fecha, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@campos_identity", campos_identity, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@campos_now", campos_now, System.Data.DbType.String, ref c);
            // The bool is stored in the TINYINT column tiene_trigger.
            ConexionDB.addParameter("@tiene_trigger", tiene_trigger, System.Data.DbType.Boolean, ref c);
            ConexionDB.addParameter("@fks_salientes", fks_salientes, System.Data.DbType.String, ref c);
            ConexionDB.addParameter("@fks_entrantes", fks_entrantes, System.Data.DbType.String, ref c);
            // Success means no exception was thrown; the affected-row count is not inspected.
            try { this.ConexionDB.ExecuteNonQuery(c); return true; }
            catch (Exception ex) { DatosTrace.Error(ex.Message, ex); return false; }
        }

        /// <summary>
        /// Obtiene las tablas de un determinado esquema (cuyo identificador es 'id_esquema') con al menos un campo definido.
        /// </summary>
        public System.Data.DataTable getTablasConCampos(int id_esquema)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The inner join on campos drops tables with no fields, and GROUP BY t.id_tabla folds
            // the one-row-per-field join back to one row per table.
            comm.CommandText = "SELECT\n\tt.*\nFROM\n\ttablas AS t\nINNER JOIN campos AS c ON c.id_tabla = t.id_tabla\nWHERE\n   t.id_esquema = @id_esquema\nGROUP BY\n\tt.id_tabla";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_esquema";
            p.Value = id_esquema;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Returns the dumps of one connection shaped for display: columns get readable aliases,
        /// and the 0/1 flag becomes a bool column placed just before "Destino existe".
        /// </summary>
        public System.Data.DataTable getVolcadosByConexionView(int id_conexion)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The connection filter sits in the INNER JOIN condition on conexiones, which drops
            // other connections just as a WHERE would. COUNT(vc.id_campo) over the LEFT JOIN gives
            // 0 for dumps with no mapped fields. The correlated EXISTS against information_schema
            // checks each destination table and reports 'Sí' or 'No'.
            comm.CommandText = "SELECT\nv.id_volcado AS `Id`,\ne.nombre AS `Esquema origen`,\nt.nombre AS `Tabla origen`,\nv.esquema_destino AS `Esquema destino`,\nv.tabla_destino AS `Tabla destino`,\nv.orden AS `Orden`,\nv.procedimiento AS Procedimiento,\nv.ejecutar_proc_siempre AS ejecutar_proc_siempre,\nCOUNT(vc.id_campo) AS `Nº Campos`,\nIF(EXISTS(SELECT 1 FROM information_schema.tables it WHERE it.table_schema=v.esquema_destino AND it.table_name=v.tabla_destino),'Sí','No') AS `Destino existe`\nFROM\nvolcados AS v\nINNER JOIN tablas AS t ON t.id_tabla = v.id_tabla\nINNER JOIN esquemas AS e ON e.id_esquema = t.id_esquema\nINNER JOIN conexiones AS c ON c.id_conexion = e.id_conexion AND c.id_conexion = @id_conexion\nLEFT JOIN volcados_campos AS vc ON vc.id_volcado = v.id_volcado\nGROUP BY\nv.id_volcado";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_conexion";
            p.Value = id_conexion;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
                //El checkbox sale 1 o 0, pero es booleano. Hay que convertir la columna para ajustar los datos
                dt.Columns.Add("ejecutar_proc_siempre_", typeof(bool));
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // Convert.ToBoolean turns 1 into true and 0 into false. A NULL value makes it
                    // throw, which sends the whole call to the catch block and returns an empty
                    // table.
                    row["ejecutar_proc_siempre_"] = Convert.ToBoolean(row["ejecutar_proc_siempre"]);
                }
                dt.Columns.Remove("ejecutar_proc_siempre");
                // After the removal there are ten columns, and Count-2 is index 8. The bool column
                // therefore lands between "Nº Campos" and "Destino existe", which moves to the
                // last position, index 9.
                dt.Columns["ejecutar_proc_siempre_"].SetOrdinal(dt.Columns.Count - 2);
                dt.Columns["ejecutar_proc_siempre_"].ColumnName = "Ejecutar Proc. Siempre";
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Obtiene un determinado 'id_volcado' con los datos asociados
        /// </summary>
        public System.Data.DataTable getVolcadoById(int id_volcado)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // Both joins are inner, so an id whose source table or schema row is missing returns
            // no rows, just like an unknown id. SELECT * brings the columns of all three tables.
            comm.CommandText = "SELECT\n*\nFROM\nvolcados AS v\nINNER JOIN tablas AS t ON v.id_tabla = t.id_tabla\nINNER JOIN esquemas AS e ON t.id_esquema = e.id_esquema\nWHERE\nv.id_volcado = @id_volcado";
            //Añade el parámetro
            System.Data.Common.DbParameter p = comm.CreateParameter();
            p.DbType = System.Data.DbType.Int32;
            p.ParameterName = "@id_volcado";
            p.Value = id_volcado;
            comm.Parameters.Add(p);
            System.Data.DataTable dt;
            try
            {
                dt = this.ConexionDB.ExecuteDataTable(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return new DataTable();
            }
            return dt;
        }

        /// <summary>
        /// Crea un volcado
        /// </summary>
        /// <param name="id_tabla">Id de la tabla configurada</param>
        /// <param name="esquema_destino">Nombre del esquema destino</param>
        /// <param name="tabla_destino">Nombre de la tabla destino</param>
        /// <param name="condicion">Condición para filtrar los datos de origen</param>
        /// <param name="borrado_previo">Indica si se borran (true) o no (false) los datos en destino desde donde se escribirán los datos entrantes</param>
        public bool addVolcado(int id_tabla, string esquema_destino, string tabla_destino, string condicion, bool borrado_previo, bool ejecutar_proc_siempre, string incremental_campo, string incremental_tabla, string tabla_veridicar, string campo_verificar, string procedimiento = null, int? orden = null, int? id_volcado = null)
        {
            // The arguments map onto columns as follows: condicion goes to condicion_origen,
            // tabla_veridicar goes to tabla_verificar, and campo_verificar goes to campo_union.
            // The optional id_volcado and orden are bound as given.
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // The interpolated string has no placeholders. These two variables are concatenated
            // into the text as plain column names.
            var colIncrementalCampo = "incremental_campo"; var colIncrementalTabla = "incremental_tabla";
            comm.CommandText = $"INSERT INTO volcados (id_volcado, id_tabla, esquema_destino, tabla_destino, condicion_origen, borrado_previo, procedimiento, ejecutar_proc_siempre, orden, " + colIncrementalCampo + ", " + colIncrementalTabla + ", tabla_verificar, campo_union)\n VALUES(@id_volcado, @id_tabla, @esquema_destino, @tabla_destino, @condicion, @borrado_previo, @procedimiento, @ejecutar_proc_siempre, @orden, @incremental_campo, @incremental_tabla, @tabla_verificar, @campo_verificar)";
            ConexionDB.addParameter("@id_tabla", id_tabla, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@esquema_destino", esquema_destino, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@tabla_destino", tabla_destino, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@condicion", condicion, System.Data.DbType.String, ref comm);
            // borrado_previo is bound with DbType Int32, while ejecutar_proc_siempre uses Boolean.
            ConexionDB.addParameter("@borrado_previo", borrado_previo, System.Data.DbType.Int32, ref comm);
            ConexionDB.addParameter("@procedimiento", procedimiento, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@ejecutar_proc_siempre", ejecutar_proc_siempre, System.Data.DbType.Boolean, ref comm);
            ConexionDB.addParameter("@orden", orden, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@incremental_campo", incremental_campo, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@incremental_tabla", incremental_tabla, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@tabla_verificar", tabla_veridicar, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@campo_verificar", campo_verificar, System.Data.DbType.String, ref comm);
            try
            {
                int nFilas = this.ConexionDB.ExecuteNonQuery(comm);
                // True only when the insert reports at least one row. A rejected insert, for
                // example a duplicate id, throws, is logged in the catch block, and returns false.
                if (nFilas > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Modifica un volcado
        /// </summary>
        /// <param name="id_volcado">Id del volcado</param>
        /// <param name="old_id">Antiguo id donde está el actual id del volcado</param>
        /// <param name="id_tabla">Id de la tabla configurada</param>
        /// <param name="esquema_destino">Nombre del esquema destino</param>
        /// <param name="tabla_destino">Nombre de la tabla destino</param>
        /// <param name="condicion">Condición para filtrar los datos de origen</param>
        /// <param name="borrado_previo">Indica si se borran (true) o no (false) los datos en destino desde donde se escribirán los datos entrantes</param>
        public bool updateVolcado(int id_volcado, int old_id, int id_tabla, string esquema_destino, string tabla_destino, string condicion, bool borrado_previo, bool ejecutar_proc_siempre, string incremental_campo, string incremental_tabla, string tabla_veridicar, string campo_verificar, string procedimiento = null, int? orden = null)
        {
            // old_id locates the existing row, and id_volcado is the value it will have
            // afterwards, so the dump can be renumbered in the same update. The previous id_tabla
            // is read first so the method can decide later whether the stored field mappings still
            // apply.
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            //Comprueba si hay cambios en las tablas asociadas y, en caso de haberlas, elimina los campos previos guardados
            comm.CommandText = $"SELECT id_tabla FROM volcados WHERE id_volcado = @old_id";
            ConexionDB.addParameter("@old_id", old_id, System.Data.DbType.UInt32, ref comm);
            int id_tabla_anterior;
            try
            {
                // The scalar is parsed through its string form. Any exception from the query or
                // the parse returns false before anything is changed.
                id_tabla_anterior = int.Parse(this.ConexionDB.ExecuteScalar(comm).ToString());
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            //Actualiza el volcado
            comm = this.ConexionDB.CreateCommand();
            var colIncrementalCampo = "incremental_campo"; var colIncrementalTabla = "incremental_tabla";
            // Filtering by @old_id while setting id_volcado = @id_volcado changes the key in
            // place. As in addVolcado, the campo_verificar argument is written to campo_union.
            comm.CommandText = $"UPDATE volcados SET id_volcado = @id_volcado, id_tabla = @id_tabla, esquema_destino = @esquema_destino, tabla_destino = @tabla_destino, condicion_origen = @condicion, borrado_previo = @borrado_previo, procedimiento = @procedimiento,ejecutar_proc_siempre = @ejecutar_proc_siempre,orden = @orden, " + colIncrementalCampo + " = @incremental_campo, " + colIncrementalTabla + " = @incremental_tabla, tabla_verificar = @tabla_verificar, campo_union = @campo_verificar WHERE id_volcado = @old_id";
            ConexionDB.addParameter("@id_tabla", id_tabla, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@esquema_destino", esquema_destino, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@tabla_destino", tabla_destino, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@condicion", condicion, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@borrado_previo", borrado_previo, System.Data.DbType.Int32, ref comm);
            ConexionDB.addParameter("@procedimiento", procedimiento, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@ejecutar_proc_siempre", ejecutar_proc_siempre, System.Data.DbType.Boolean, ref comm);
            ConexionDB.addParameter("@orden", orden, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@old_id", old_id, System.Data.DbType.UInt32, ref comm);
            ConexionDB.addParameter("@incremental_campo", incremental_campo, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@incremental_tabla", incremental_tabla, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@tabla_verificar", tabla_veridicar, System.Data.DbType.String, ref comm);
            ConexionDB.addParameter("@campo_verificar", campo_verificar, System.Data.DbType.String, ref comm);
            try
            {
                int nFilas = this.ConexionDB.ExecuteNonQuery(comm);
                if (nFilas > 0)
                {
                    //Se eliminan los campos guardados previos al cambio, una vez hecho el cambio
                    if (id_tabla_anterior != id_tabla)
                    {
                        // The update and this deletion are separate statements, so a false return
                        // here comes after the volcados row has already been changed.
                        if (!this.deleteAllCamposVolcado(id_volcado)) return false;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Elimina un determinado 'id_volcado'
        /// </summary>
        public bool deleteVolcado(int id_volcado)
        {
            System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
            // Removes only the volcados row. Referencing rows are handled by
            // getDependenciasVolcado and deleteVolcadoCascada.
            comm.CommandText = "DELETE FROM volcados WHERE\n id_volcado = @id_volcado";
            ConexionDB.addParameter("@id_volcado", id_volcado, System.Data.DbType.UInt32, ref comm);
            try
            {
                this.ConexionDB.ExecuteNonQuery(comm);
            }
            catch (Exception ex)
            {
                DatosTrace.Error(ex.Message, ex);
                return false;
            }
            // Returns true whenever no exception occurred, even if no row matched the id.
            return true;
        }

        /// <summary>
        /// Tablas que referencian volcados.id_volcado (por información de esquema, nunca nombres fijos).
        /// Columnas: tabla, columna, filas.
        /// </summary>
        public System.Data.DataTable getDependenciasVolcado(int id_volcado)
        {
            // The result columns are created before the try block, so callers always get the
            // tabla/columna/filas shape. After an exception, it contains the rows gathered up to
            // that point.
            System.Data.DataTable resumen = new System.Data.DataTable();
            resumen.Columns.Add("tabla", typeof(string));
            resumen.Columns.Add("columna", typeof(string));
            resumen.Columns.Add("filas", typeof(long));
            try
            {
                System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
                // Foreign keys pointing at volcados.id_volcado are read from KEY_COLUMN_USAGE in
                // the current database. A referencing table appears once for each such key column.
                comm.CommandText = "SELECT TABLE_NAME, COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE "
                    + "WHERE REFERENCED_TABLE_SCHEMA = DATABASE() AND REFERENCED_TABLE_NAME = 'volcados' AND REFERENCED_COLUMN_NAME = 'id_volcado'";
                System.Data.DataTable fks = this.ConexionDB.ExecuteDataTable(comm);
                foreach (System.Data.DataRow fk in fks.Rows)
                {
                    string tabla = fk["TABLE_NAME"].ToString();
                    string columna = fk["COLUMN_NAME"].ToString();
                    System.Data.Common.DbCommand c2 = this.ConexionDB.CreateCommand();
                    // Table and column names cannot be bound as parameters, so they are
                    // concatenated inside backticks. Only the id value is bound.
                    c2.CommandText = "SELECT COUNT(*) FROM `" + tabla + "` WHERE `" + columna + "` = @id";
                    ConexionDB.addParameter("@id", id_volcado, System.Data.DbType.Int32, ref c2);
                    object r = this.ConexionDB.ExecuteScalar(c2);
                    // A null or DBNull scalar counts as 0 rows, and any other value is widened to
                    // long.
                    long filas = (r == null || r == DBNull.Value) ? 0 : Convert.ToInt64(r);
                    System.Data.DataRow nf = resumen.NewRow();
                    nf["tabla"] = tabla; nf["columna"] = columna; nf["filas"] = filas;
                    resumen.Rows.Add(nf);
                }
            }
            catch (Exception ex) { DatosTrace.Error("getDependenciasVolcado", ex); }
            return resumen;
        }

        /// <summary>
        /// Borra en cascada dependientes (importaciones.id_importacion -> sus referencias)
        /// y luego el volcado. Todo en una transacción.
        /// </summary>
        public string deleteVolcadoCascada(int id_volcado)
        {
            // Rows are deleted from the bottom up so that foreign keys never block a parent
            // delete. First come the rows that point at this dump's importaciones, then the rows
            // that point at volcados directly, and finally the dump itself.
            try
            {
                // Every statement from here until commitTrans belongs to one transaction, so a
                // failure at any step undoes the earlier deletes.
                this.ConexionDB.startTrans();
                // 1) Borra las tablas que referencian importaciones y apuntan a ese volcado (debajo)
                System.Data.Common.DbCommand sel = this.ConexionDB.CreateCommand();
                sel.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE "
                    + "WHERE REFERENCED_TABLE_SCHEMA = DATABASE() AND REFERENCED_TABLE_NAME = 'importaciones' AND REFERENCED_COLUMN_NAME = 'id_importacion'";
                System.Data.DataTable deps = this.ConexionDB.ExecuteDataTable(sel);
                foreach (System.Data.DataRow row in deps.Rows)
                {
                    string sch = row["TABLE_SCHEMA"].ToString();
                    string tab = row["TABLE_NAME"].ToString();
                    string col = row["COLUMN_NAME"].ToString();
                    System.Data.Common.DbCommand d = this.ConexionDB.CreateCommand();
                    // The subquery finds the dump's importaciones rows, so this step has to run
                    // before step 2 can remove those rows. For example, with imports 11 and 12
                    // belonging to dump 4, each referencing table loses its rows whose column is
                    // 11 or 12.
                    d.CommandText = "DELETE FROM `" + sch + "`.`" + tab + "` WHERE `" + col + "` IN (SELECT id_importacion FROM importaciones WHERE id_volcado = @id)";
                    ConexionDB.addParameter("@id", id_volcado, System.Data.DbType.Int32, ref d);
                    // The extra true argument is passed to every statement run between startTrans
                    // and commitTrans.
                    this.ConexionDB.ExecuteNonQuery(d, true);
                }
                // 2) Borra las tablas que referencian volcados.id_volcado (encima)
                System.Data.Common.DbCommand sel2 = this.ConexionDB.CreateCommand();
                sel2.CommandText = "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE "
                    + "WHERE REFERENCED_TABLE_SCHEMA = DATABASE() AND REFERENCED_TABLE_NAME = 'volcados' AND REFERENCED_COLUMN_NAME = 'id_volcado'";
                System.Data.DataTable deps2 = this.ConexionDB.ExecuteDataTable(sel2);
                foreach (System.Data.DataRow row in deps2.Rows)
                {
                    string sch = row["TABLE_SCHEMA"].ToString();
                    string tab = row["TABLE_NAME"].ToString();
                    string col = row["COLUMN_NAME"].ToString();
                    System.Data.Common.DbCommand d = this.ConexionDB.CreateCommand();
                    // Unlike step 1, each table found here is matched directly against the dump
                    // id, qualified with the schema read from information_schema.
                    d.CommandText = "DELETE FROM `" + sch + "`.`" + tab + "` WHERE `" + col + "` = @id";
                    ConexionDB.addParameter("@id", id_volcado, System.Data.DbType.Int32, ref d);
                    this.ConexionDB.ExecuteNonQuery(d, true);
                }
                // 3) Borra el volcado
                System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
                comm.CommandText = "DELETE FROM volcados WHERE id_volcado = @id";
                ConexionDB.addParameter("@id", id_volcado, System.Data.DbType.Int32, ref comm);
                this.ConexionDB.ExecuteNonQuery(comm, true);
                // The commit is reached only if all previous deletes succeeded.
                this.ConexionDB.commitTrans();
                // Here null signals success and a string carries the error, the reverse of
                // AsegurarEsquemaTrabajo's empty-string convention.
                return null;
            }
            catch (Exception ex)
            {
                // Errors thrown by the rollback are ignored, so the message returned is the one
                // from the original failure.
                try { this.ConexionDB.rollbackTrans(); } catch { }
                DatosTrace.Error("deleteVolcadoCascada", ex);
                return (ex.InnerException ?? ex).Message;
            }
        }

        /// <summary>
        /// Tablas que referencian conexiones.id_conexion (por información de esquema).
        /// Columnas: tabla, columna, filas.
        /// </summary>
        public System.Data.DataTable getDependenciasConexion(int id_conexion)
        {
            // Built the same way as getDependenciasVolcado, but for keys referencing
            // conexiones.id_conexion. The table shape exists before the try block, and a failure
            // returns whatever rows were added up to that point.
            System.Data.DataTable resumen = new System.Data.DataTable();
            resumen.Columns.Add("tabla", typeof(string));
            resumen.Columns.Add("columna", typeof(string));
            resumen.Columns.Add("filas", typeof(long));
            try
            {
                System.Data.Common.DbCommand comm = this.ConexionDB.CreateCommand();
                comm.CommandText = "SELECT TABLE_NAME, COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE "
                    + "WHERE REFERENCED_TABLE_SCHEMA = DATABASE() AND REFERENCED_TABLE_NAME = 'conexiones' AND REFERENCED_COLUMN_NAME = 'id_conexion'";
                System.Data.DataTable fks = this.ConexionDB.ExecuteDataTable(comm);
                foreach (System.Data.DataRow fk in fks.Rows)
                {
                    string tabla = fk["TABLE_NAME"].ToString();
                    string columna = fk["COLUMN_NAME"].ToString();
                    System.Data.Common.DbCommand c2 = this.ConexionDB.CreateCommand();
                    // Each count runs against the bare table name in the current database and
                    // binds only the connection id.
                    c2.CommandText = "SELECT COUNT(*) FROM `" + tabla + "` WHERE `" + columna + "` = @id";
                    ConexionDB.addParameter("@id", id_conexion, System.Data.DbType.Int32, ref c2);
                    object r = this.ConexionDB.ExecuteScalar(c2);
                    // A null scalar counts as zero. For example, two referencing keys yield two
                    // rows, each holding its own count of rows for this connection.
                    long filas = (r == null || r == DBNull.Value) ? 0 : Convert.ToInt64(r);
                    System.Data.DataRow nf = resumen.NewRow();
                    nf["tabla"] = tabla; nf["columna"] = columna; nf["filas"] = filas;
                    resumen.Rows.Add(nf);
                }
            }
            catch (Exception ex) { DatosTrace.Error("getDependenciasConexion", ex); }
            return resumen;
        }
    }
}
