/*
 * Wraps one ADO.NET connection to an import source and serves three jobs over it: catalog
 * discovery (databases, tables, views, columns, indexes, keys), row-count and schema metadata for
 * a source table, and transactional writes into the [Logic].[dbo] project, counter and
 * analytic-movement tables. Conectar must run first, because every other member dereferences the
 * wrapper it creates and its DbConnection. The Tipo string picks the SQL dialect in each method:
 * the values tested are "Excel", "MySQL", "SQL Server", "Oracle" and "PostgreSQL". All commands
 * share that single connection, so the reader handed out by DataReaderQuery is remembered in
 * _lastReader and closed by CerrarLectorPendiente before most new commands. The write methods each
 * open one explicit transaction, capture inserted rows through OUTPUT into a table variable, then
 * commit or roll back according to a commit flag, and rethrow after logging any failure.
 */
using ImportadorBD.Datos;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;


namespace ImportadorBD.Logica
{
    /// <summary>
    /// Holds no static state: each instance owns at most one Datos-layer connection, and all of its
    /// query methods run sequentially over that one connection.
    /// </summary>
    class ConexionODBC
    {
        /// <summary>
        /// Timeout, in seconds, applied to the query commands run on the import connection.
        /// </summary>
        public const int CommandTimeoutSeconds = 600;

        /// <summary>
        /// Set once by the constructor and never changed; each switch compares it with exact,
        /// case-sensitive strings, so any other value falls to the default branch or to no branch
        /// at all.
        /// </summary>
        private string tipo;
        /// <summary>
        /// Identifier delimiters are assigned from outside through chO and chC; quote and
        /// quoteSchema read them on every call, so they must be set before any method that builds
        /// identifiers.
        /// </summary>
        private string char_open;
        private string char_close;
        /// <summary>
        /// Created lazily by Conectar and set back to null by Desconectar; its conexion member is
        /// the DbConnection that every command in this class is created on.
        /// </summary>
        private ImportadorBD.Datos.ConexionODBC conexion;

        /// <summary>
        /// El DataReader devuelto por DataReaderQuery/executeScalar mantiene la conexión
        /// BUSY (SqlDataReader exige cerrarlo antes de ejecutar cualquier otro comando).
        /// Este campo guarda el lector pendiente; se cierra antes de reusar la conexión.
        /// </summary>
        private DbDataReader _lastReader;

        /// <summary>
        /// Closes the reader, then disposes it, each step in its own try so a failed Close still
        /// lets Dispose run. The field is then cleared, so a second call does nothing and a reader
        /// the caller has already closed is handled without error.
        /// </summary>
        private void CerrarLectorPendiente()
        {
            if (_lastReader == null) return;
            try
            {
                if (!_lastReader.IsClosed)
                    _lastReader.Close();
            }
            catch { }
            try
            {
                _lastReader.Dispose();
            }
            catch { }
            _lastReader = null;
        }

        public string Tipo
        {
            get
            {
                return tipo;
            }
        }

        /// <summary>Caracter de escape al abrir identificadores</summary>
        public string chO
        {
            get { return char_open; }
            set { char_open = value; }
        }

        /// <summary>Caracter de escape al cerrar identificadores</summary>
        public string chC
        {
            get
            {
                return char_close;
            }
            set
            {
                char_close = value;
            }
        }

        /// <summary>
        /// Read only when Conectar builds the wrapper, so a change made after the first successful
        /// Conectar has no effect until Desconectar clears the wrapper.
        /// </summary>
        private ConectorNativo.Proveedor _proveedor = ConectorNativo.Proveedor.Odbc;

        /// <summary>Proveedor de la conexión ADO.NET (ODBC genérico o nativo).</summary>
        public ConectorNativo.Proveedor Proveedor
        {
            get { return _proveedor; }
            set { _proveedor = value; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sTipo">Tipo de conexión, por si en las clases hijas hay algún metodo especifico.</param>
        public ConexionODBC(string sTipo)
        {
            tipo = sTipo;
        }

        /// <summary>
        /// Establece una conexión con la base de datos
        /// </summary>
        /// <param name="sCadena">Cadena con los datos necesarios para conectar a la base de datos requerida.</param>
        /// <returns>TRUE en caso de conexión valida o FALSE en caso contrario.</returns>
        public bool Conectar(string sCadena)
        {
            try
            {
                // The connection string is used only when the wrapper is first created; later
                // calls reuse that wrapper and ignore sCadena, so switching to another source
                // requires Desconectar first.
                if (conexion == null)
                {
                    conexion = new ImportadorBD.Datos.ConexionODBC(_proveedor, sCadena);
                }
                bool conectado = true;
                // An existing wrapper whose connection is missing or not Open is reconnected; an
                // already open connection returns true without a round trip.
                if (conexion.conexion == null || conexion.conexion.State != System.Data.ConnectionState.Open)
                {
                    conectado = conexion.Conectar();
                }
                if (conectado)
                {
                    // Runs on every successful call, including one that found the connection
                    // already open, so the isolation level is set again each time.
                    AplicarReadUncommittedSiSqlServer();
                }
                return conectado;
            }
            catch (Exception e)
            {
                // Any exception, from building the wrapper or from opening it, is logged with the
                // Tipo and turned into false; callers never see it thrown.
                ImportadorLogger.Error("Error conectando ODBC (" + tipo + ").", e);
                return false;
            }
        }

        /// <summary>
        /// Sets READ UNCOMMITTED on SQL Server connections for the lifetime of the session.
        /// </summary>
        private void AplicarReadUncommittedSiSqlServer()
        {
            try
            {
                // Only exactly "SQL Server" gets the setting; every other Tipo keeps its driver's
                // default isolation level.
                if (Tipo != "SQL Server") return;
                if (conexion == null || conexion.conexion == null || conexion.conexion.State != System.Data.ConnectionState.Open) return;
                using (var cmd = conexion.conexion.CreateCommand())
                {
                    // SET TRANSACTION ISOLATION LEVEL stays in force for the rest of the session,
                    // so all later reads on this connection, including the catalog queries, can
                    // see uncommitted rows.
                    cmd.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED";
                    cmd.CommandTimeout = 10;
                    cmd.ExecuteNonQuery();
                }
            }
            catch { /* best-effort: if it fails we continue with the driver default */ }
        }

        /// <summary>
        /// Desconectar la conexión e anular la variable que la contiene.
        /// </summary>
        public void Desconectar()
        {
            // Clearing the wrapper makes the next Conectar build a new one from its own connection
            // string and from the current Proveedor.
            if (conexion != null)
            {
                conexion.Desconectar();
                conexion = null;
            }
        }

        /// <summary>
        /// Lista de las bases de datos
        /// </summary>
        /// <returns>Devuelve array con la lista de las bases de datos.</returns>
        public List<string> getEsquemas()
        {
            string sql;
            DbDataReader dataReader = null;
            List<string> lstEsquemas = new List<string>();
            // A Tipo outside the five cases returns an empty list and never opens a reader.
            switch (Tipo)
            {
                case "Excel":
                    // A workbook has no list of databases, so the connection's current Database is
                    // reported as the only schema.
                    lstEsquemas.Add(conexion.conexion.Database);
                    break;
                case "MySQL":
                    sql = "SHOW DATABASES";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstEsquemas.Add(dataReader[0].ToString());
                    }
                    break;
                case "SQL Server":
                    // The four system databases are filtered out and the rest come back sorted by
                    // name.
                    sql = "SELECT name FROM master..sysdatabases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb') ORDER BY name;";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstEsquemas.Add(dataReader[0].ToString());
                    }
                    break;
                case "Oracle":
                    sql = "SELECT USERNAME FROM SYS.ALL_USERS ORDER BY USERNAME";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstEsquemas.Add(dataReader[0].ToString());
                    }
                    break;
                case "PostgreSQL":
                    sql = "SELECT schema_name FROM information_schema.schemata ORDER BY schema_name;";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstEsquemas.Add(dataReader[0].ToString());
                    }
                    break;
            }
            // Closing here leaves _lastReader pointing at a closed reader; CerrarLectorPendiente
            // copes with that through its IsClosed check the next time a command runs.
            if (dataReader != null)
            {
                dataReader.Close();
            }
            return lstEsquemas;
        }



        /// <summary>
        /// Lista de las tablas
        /// </summary>
        /// <param name="esquema">Nombre de la base de datos donde se encuentran las tablas.</param>
        /// <returns>Devuelve array con la lista de las tablas.</returns>
        public List<string> getTables(string esquema)
        {
            string sql;
            DbDataReader dataReader = null;
            List<string> lstTablas = new List<string>();
            // Each branch reads column 0 of its query into the list; an unknown Tipo yields an
            // empty list.
            switch (Tipo)
            {
                case "Excel":
                    DataTable tables = conexion.conexion.GetSchema("Tables");
                    foreach (DataRow tabla in tables.Rows)
                    {
                        // Of the GetSchema("Tables") rows, only those whose catalog equals esquema
                        // and whose TABLE_TYPE is "SYSTEM TABLE" are kept.
                        if (tabla["TABLE_CAT"].ToString() == esquema && tabla["TABLE_TYPE"].ToString() == "SYSTEM TABLE")
                        {
                            lstTablas.Add(tabla["TABLE_NAME"].ToString());
                        }
                    }
                    break;
                case "MySQL":
                    sql = "SHOW TABLES FROM " + quote(esquema);
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstTablas.Add(dataReader[0].ToString());
                    }
                    break;
                case "SQL Server":
                    // USE runs as part of the same batch, so the session stays in that database
                    // for every later command on this connection.
                    sql =  "USE " + quote(esquema) + ";SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_NAME";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstTablas.Add(dataReader[0].ToString());
                    }
                    break;
                case "Oracle":
                    // The schema name goes into a string literal, so Esc doubles its single
                    // quotes; on the MySQL and SQL Server branches it is instead delimited as an
                    // identifier with quote.
                    sql = "SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER='" + Esc(esquema) + "' ORDER BY TABLE_NAME";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstTablas.Add(dataReader[0].ToString());
                    }
                    break;
                case "PostgreSQL":
                    sql = "SELECT table_name FROM information_schema.tables WHERE table_schema ='" + Esc(esquema) + "' ORDER BY table_name";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lstTablas.Add(dataReader[0].ToString());
                    }
                    break;
            }
            if (dataReader != null)
            {
                dataReader.Close();
            }
            return lstTablas;
        }

        // ============================================================
        // Metadatos de consulta
        // ============================================================

        /// <summary>
        /// Tabla o vista descubierta con su esquema SQL real (en SQL Server es el schema,
        /// p. ej. dbo; en los demás orígenes va vacío y el quote usa el esquema/base).
        /// </summary>
        public class TablaDescubierta
        {
            /// <summary>
            /// For SQL Server this holds the TABLE_SCHEMA value; every other branch stores an empty
            /// string, never null.
            /// </summary>
            public string EsquemaSql;   // "" => origen plano (MySQL/Oracle/Pg/Excel/ODBC)
            public string Nombre;
            public bool EsVista;
        }

        /// <summary>
        /// Lista detallada de tablas Y vistas de un esquema: conserva el schema SQL real
        /// (SQL Server) y distingue TABLE/VIEW, para que el selector pueda cuantificar
        /// vistas y el motor de comparación las localice aunque no estén en dbo.
        /// </summary>
        public List<TablaDescubierta> getTablasDetalladas(string esquema)
        {
            var lst = new List<TablaDescubierta>();
            DbDataReader dataReader = null;
            string sql;
            // Only the default branch skips DataReaderQuery: it delegates to getTables, which
            // closes its own reader, so dataReader stays null here.
            switch (Tipo)
            {
                case "SQL Server":
                    // Unlike getTables, this also reads TABLE_SCHEMA and TABLE_TYPE and returns
                    // objects from every schema of the database, sorted by schema and then name;
                    // as in getTables, the USE leaves the session in that database.
                    sql = "USE " + quote(esquema) + ";"
                        + "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES ORDER BY TABLE_SCHEMA, TABLE_NAME";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lst.Add(new TablaDescubierta
                        {
                            EsquemaSql = dataReader[0].ToString(),
                            Nombre = dataReader[1].ToString(),
                            EsVista = string.Equals(dataReader[2].ToString(), "VIEW", System.StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    break;
                case "MySQL":
                    sql = "SELECT TABLE_NAME, TABLE_TYPE FROM information_schema.tables WHERE TABLE_SCHEMA='" + esquema.Replace("'", "''") + "' ORDER BY TABLE_NAME";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lst.Add(new TablaDescubierta
                        {
                            EsquemaSql = "",
                            Nombre = dataReader[0].ToString(),
                            EsVista = string.Equals(dataReader[1].ToString(), "VIEW", System.StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    break;
                case "PostgreSQL":
                    sql = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema='" + esquema.Replace("'", "''") + "' ORDER BY table_name";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lst.Add(new TablaDescubierta
                        {
                            EsquemaSql = "",
                            Nombre = dataReader[0].ToString(),
                            EsVista = string.Equals(dataReader[1].ToString(), "VIEW", System.StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    break;
                case "Oracle":
                    // Tables and views come from two catalog views joined with UNION ALL; the
                    // literal 'T' or 'V' added to each row marks its origin, and ORDER BY 1 sorts
                    // the combined list by name.
                    sql = "SELECT TABLE_NAME, 'T' FROM ALL_TABLES WHERE OWNER='" + esquema.Replace("'", "''") + "' "
                        + "UNION ALL SELECT VIEW_NAME, 'V' FROM ALL_VIEWS WHERE OWNER='" + esquema.Replace("'", "''") + "' ORDER BY 1";
                    dataReader = DataReaderQuery(sql);
                    while (dataReader.Read())
                    {
                        lst.Add(new TablaDescubierta
                        {
                            EsquemaSql = "",
                            Nombre = dataReader[0].ToString(),
                            EsVista = dataReader[1].ToString() == "V"
                        });
                    }
                    break;
                default:
                    // Reached by Excel and any unknown Tipo; every name is reported as a table
                    // with an empty EsquemaSql because getTables does not separate views.
                    foreach (string t in this.getTables(esquema))
                    {
                        lst.Add(new TablaDescubierta { EsquemaSql = "", Nombre = t, EsVista = false });
                    }
                    break;
            }
            if (dataReader != null)
            {
                dataReader.Close();
            }
            return lst;
        }

        /// <summary>
        /// Unlike executeScalar, this neither reopens a closed connection nor logs: callers get
        /// exceptions directly, and getMetadatosTabla catches them.
        /// </summary>
        private object ScalarSql(string sql)
        {
            this.CerrarLectorPendiente();
            // CreateCommand existe en DbConnection (cualquier proveedor).
            var cmd = conexion.conexion.CreateCommand();
            cmd.CommandText = sql;
            using (cmd) { cmd.CommandTimeout = CommandTimeoutSeconds; return cmd.ExecuteScalar(); }
        }

        /// <summary>
        /// Ejecuta una consulta y devuelve todas sus filas como arrays de valores.
        /// </summary>
        private List<object[]> RowsSql(string sql)
        {
            // All rows are copied into object arrays and the reader is disposed before returning,
            // so the caller can start the next command while iterating the result.
            var lst = new List<object[]>();
            this.CerrarLectorPendiente();
            var cmd = conexion.conexion.CreateCommand();
            cmd.CommandText = sql;
            using (cmd)
            {
                cmd.CommandTimeout = CommandTimeoutSeconds;
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var row = new object[dr.FieldCount];
                        dr.GetValues(row);
                        lst.Add(row);
                    }
                }
            }
            return lst;
        }

        /// <summary>
        /// Both directions return rows shaped as (column of this table, other table's name, other
        /// table's column). Outgoing keys filter on parent_object_id and take the referenced side
        /// as the other table; incoming keys filter on referenced_object_id and take the parent
        /// side. The db argument is a delimited database name, so the sys views are read in that
        /// database through three-part names.
        /// </summary>
        private static string FkSql(string db, string objId, bool saliente)
        {
            return saliente
                ? "SELECT pc.name, (SELECT o.name FROM " + db + ".sys.objects o WHERE o.object_id=fk.referenced_object_id), rc.name FROM " + db + ".sys.foreign_keys fk"
                  + " JOIN " + db + ".sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id"
                  + " JOIN " + db + ".sys.columns pc ON pc.object_id=fkc.parent_object_id AND pc.column_id=fkc.parent_column_id"
                  + " JOIN " + db + ".sys.columns rc ON rc.object_id=fkc.referenced_object_id AND rc.column_id=fkc.referenced_column_id"
                  + " WHERE fk.parent_object_id=" + objId
                : "SELECT rc.name, (SELECT o.name FROM " + db + ".sys.objects o WHERE o.object_id=fk.parent_object_id), pc.name FROM " + db + ".sys.foreign_keys fk"
                  + " JOIN " + db + ".sys.foreign_key_columns fkc ON fkc.constraint_object_id=fk.object_id"
                  + " JOIN " + db + ".sys.columns pc ON pc.object_id=fkc.parent_object_id AND pc.column_id=fkc.parent_column_id"
                  + " JOIN " + db + ".sys.columns rc ON rc.object_id=fkc.referenced_object_id AND rc.column_id=fkc.referenced_column_id"
                  + " WHERE fk.referenced_object_id=" + objId;
        }

        /// <summary>
        /// Columnas indexadas de la tabla origen ("nombre de campo" => "UQ"|"IDX").
        /// Solo aplica a origen SQL Server; en otro origen el diccionario viene vacío.
        /// </summary>
        public Dictionary<string, string> getColumnasIndexadas(string esquema, string esquemaSql, string tabla)
        {
            // Keys compare case-insensitively, so column names differing only in case map to one
            // entry.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (Tipo != "SQL Server") return dict;
            // A missing schema name falls back to "dbo", matching how getMetadatosTabla treats it.
            if (string.IsNullOrEmpty(esquemaSql)) esquemaSql = "dbo";
            try
            {
                // Closing brackets are doubled so the database name stays one delimited
                // identifier: esquema a]b becomes [a]]b].
                string db = "[" + esquema.Replace("]", "]]") + "]";
                string objId = "OBJECT_ID('" + esquema.Replace("'", "''") + "." + esquemaSql.Replace("'", "''") + "." + tabla.Replace("'", "''") + "')";
                // Included columns are excluded, and grouping by column with MAX(is_unique) yields
                // one row per column: a column in a non-unique index and also in a unique index is
                // reported once, as "UQ".
                foreach (var row in RowsSql(
                    "SELECT c.name, MAX(CAST(i.is_unique AS INT)) FROM " + db + ".sys.index_columns ic "
                    + "JOIN " + db + ".sys.indexes i ON i.object_id=ic.object_id AND i.index_id=ic.index_id "
                    + "JOIN " + db + ".sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id "
                    + "WHERE ic.object_id=" + objId + " AND ic.is_included_column=0 GROUP BY c.name"))
                {
                    string col = Convert.ToString(row[0]);
                    // A NULL or missing aggregate counts as non-unique, so the column is recorded
                    // as "IDX".
                    bool uq = row[1] != null && row[1] != DBNull.Value && Convert.ToInt32(row[1]) == 1;
                    if (!string.IsNullOrEmpty(col)) dict[col] = uq ? "UQ" : "IDX";
                }
            }
            catch { /* no debe tumbar el descubrimiento de columnas */ }
            return dict;
        }

        /// <summary>
        /// TODOS los índices/PK/UNIQUE de la tabla origen, cada uno agrupado con sus
        /// columnas (posición de llave) en el orden correcto. Así «Key» muestra la clave
        /// única real (una por llave) en vez de repetir cada columna de una compuesta.
        /// Solo SQL Server cross-server; en otro origen la lista viene vacía.
        /// </summary>
        public List<ClaveTabla> getIndicesCompletos(string esquema, string esquemaSql, string tabla)
        {
            // Non-SQL Server sources get an empty list; on SQL Server an error is logged as a
            // warning and whatever was gathered so far is returned.
            var lst = new List<ClaveTabla>();
            if (Tipo != "SQL Server") return lst;
            if (string.IsNullOrEmpty(esquemaSql)) esquemaSql = "dbo";
            try
            {
                string db = "[" + esquema.Replace("]", "]]") + "]";
                string objId = "OBJECT_ID('" + esquema.Replace("'", "''") + "." + esquemaSql.Replace("'", "''") + "." + tabla.Replace("'", "''") + "')";
                var porNombre = new Dictionary<string, ClaveTabla>(StringComparer.OrdinalIgnoreCase);
                // type>0 leaves out the heap entry, and ordering by index_id then key_ordinal
                // makes each index's columns arrive in key order, which is the order they are
                // appended to Columnas.
                foreach (var row in RowsSql(
                    "SELECT i.name, i.is_unique, i.is_primary_key, c.name "
                    + "FROM " + db + ".sys.indexes i "
                    + "JOIN " + db + ".sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id "
                    + "JOIN " + db + ".sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id "
                    + "WHERE i.object_id=" + objId + " AND ic.is_included_column=0 AND i.type>0 AND i.name IS NOT NULL "
                    + "ORDER BY i.index_id, ic.key_ordinal"))
                {
                    string nombre = Convert.ToString(row[0]);
                    if (string.IsNullOrEmpty(nombre)) continue;
                    bool uq = row[1] != null && row[1] != DBNull.Value && Convert.ToInt32(row[1]) == 1;
                    bool pk = row[2] != null && row[2] != DBNull.Value && Convert.ToInt32(row[2]) == 1;
                    string col = Convert.ToString(row[3]);
                    ClaveTabla cl;
                    // Rows are grouped by index name, case-insensitively; the first row of an
                    // index creates its entry with that row's unique and primary-key flags, and
                    // the list keeps first-seen order, which is index_id order.
                    if (!porNombre.TryGetValue(nombre, out cl))
                    {
                        cl = new ClaveTabla { Nombre = nombre, EsUnica = uq, EsPrimary = pk };
                        porNombre[nombre] = cl;
                        lst.Add(cl);
                    }
                    cl.Columnas.Add(col);
                }
            }
            catch (Exception ex)
            {
                ImportadorLogger.Warning("getIndicesCompletos " + esquema + "." + tabla + ": " + ex.Message);
            }
            return lst;
        }

        /// <summary>
        /// Longitud máxima por proveedor. Devuelve la expresión SQL a usar sobre la
        /// columna citada.
        /// </summary>
        public string ExprMaxLongitud(string columnaQuoted)
        {
            // Wraps an already delimited column in the dialect's length function, for example
            // MAX(LEN([c])) on SQL Server. Excel and unknown types get an empty string, so callers
            // must check for it before building SQL.
            switch (Tipo)
            {
                case "SQL Server":  return "MAX(LEN(" + columnaQuoted + "))";
                case "MySQL": case "PostgreSQL": return "MAX(CHAR_LENGTH(" + columnaQuoted + "))";
                case "Oracle": return "MAX(LENGTH(" + columnaQuoted + "))";
                default: return "";
            }
        }

        /// <summary>
        /// Fixes the SQL Server schema to "dbo"; call the three-argument overload for tables in
        /// other schemas.
        /// </summary>
        public MetadatosTabla getMetadatosTabla(string esquema, string tabla)
        {
            return getMetadatosTabla(esquema, "dbo", tabla);
        }

        /// <summary>
        /// Metadatos de una tabla ORIGEN por proveedor. El esquema real (schema SQL Server)
        /// llega separado de la base.
        /// </summary>
        public MetadatosTabla getMetadatosTabla(string esquema, string esquemaSql, string tabla)
        {
            var m = new MetadatosTabla();
            // Only SQL Server is handled; any other source returns at once with Error set and
            // Calculado left at its default.
            if (Tipo != "SQL Server")
            {
                m.Error = "Metadatos solo implementados para SQL Server (tipo=" + Tipo + ").";
                return m;
            }
            if (string.IsNullOrEmpty(esquemaSql)) esquemaSql = "dbo";
            try
            {
                // The database is delimited with brackets; objId resolves db.schema.table through
                // OBJECT_ID, and the table and schema names are also kept as escaped literals for
                // the INFORMATION_SCHEMA filters.
                string db = "[" + esquema.Replace("]", "]]") + "]";
                // literales con las comillas simples escapadas:
                string objId = "OBJECT_ID('" + esquema.Replace("'", "''") + "." + esquemaSql.Replace("'", "''") + "." + tabla.Replace("'", "''") + "')";
                string nLit = "'" + tabla.Replace("'", "''") + "'";
                string sLit = "'" + esquemaSql.Replace("'", "''") + "'";

                // Only index_id 0 (heap) or 1 (clustered index) is summed, so each row is counted
                // once even when the table has nonclustered indexes; a NULL sum, as for an unknown
                // object, becomes 0.
                object nf = ScalarSql("SELECT SUM(p.rows) FROM " + db + ".sys.partitions p WHERE p.object_id=" + objId + " AND p.index_id IN (0,1)");
                m.NFilas = (nf == null || nf == DBNull.Value) ? 0 : Convert.ToInt64(nf);

                // Each row is a data type with its column count; NCampos adds the counts, so a
                // table with 3 int and 2 nvarchar columns ends with NCampos = 5.
                foreach (var r in RowsSql("SELECT DATA_TYPE, COUNT(*) FROM " + db + ".INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=" + nLit + " AND TABLE_SCHEMA=" + sLit + " GROUP BY DATA_TYPE"))
                {
                    string tipo = Convert.ToString(r[0]);
                    int n = Convert.ToInt32(r[1]);
                    m.CamposPorTipo[tipo] = n;
                    m.NCampos += n;
                }
                // Only the date and time types listed in the filter count as date fields, and they
                // keep their column order.
                foreach (var r in RowsSql("SELECT COLUMN_NAME FROM " + db + ".INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=" + nLit + " AND TABLE_SCHEMA=" + sLit + " AND DATA_TYPE IN ('datetime','date','datetime2','smalldatetime','datetimeoffset','time') ORDER BY ORDINAL_POSITION"))
                    m.CamposFecha.Add(Convert.ToString(r[0]));
                // Primary key columns are read in key_ordinal order, so a composite key keeps its
                // declared column sequence.
                foreach (var r in RowsSql("SELECT c.name FROM " + db + ".sys.indexes i JOIN " + db + ".sys.index_columns ic ON ic.object_id=i.object_id AND ic.index_id=i.index_id JOIN " + db + ".sys.columns c ON c.object_id=ic.object_id AND c.column_id=ic.column_id WHERE i.object_id=" + objId + " AND i.is_primary_key=1 ORDER BY ic.key_ordinal"))
                    m.Pks.Add(Convert.ToString(r[0]));
                // Collects the names of unique indexes that are not the primary key; DISTINCT and
                // the name filter drop duplicates and unnamed entries.
                foreach (var r in RowsSql("SELECT DISTINCT i.name FROM " + db + ".sys.indexes i WHERE i.object_id=" + objId + " AND i.is_unique=1 AND i.is_primary_key=0 AND i.name IS NOT NULL"))
                    m.Uniques.Add(Convert.ToString(r[0]));
                foreach (var r in RowsSql("SELECT name FROM " + db + ".sys.columns WHERE object_id=" + objId + " AND is_identity=1"))
                    m.CamposIdentity.Add(Convert.ToString(r[0]));
                // A column is listed when its default constraint text, lower-cased, contains one
                // of the four current-time function names anywhere in the definition.
                foreach (var r in RowsSql("SELECT c.name FROM " + db + ".sys.default_constraints dc JOIN " + db + ".sys.columns c ON c.object_id=dc.parent_object_id AND c.column_id=dc.parent_column_id WHERE dc.parent_object_id=" + objId + " AND (LOWER(dc.definition) LIKE '%getdate%' OR LOWER(dc.definition) LIKE '%sysdatetime%' OR LOWER(dc.definition) LIKE '%current_timestamp%' OR LOWER(dc.definition) LIKE '%getutcdate%')"))
                    m.CamposNow.Add(Convert.ToString(r[0]));
                // Any trigger whose parent is this table sets TieneTrigger; the count itself is
                // not kept.
                var trig = ScalarSql("SELECT COUNT(*) FROM " + db + ".sys.triggers WHERE parent_id=" + objId);
                m.TieneTrigger = trig != null && trig != DBNull.Value && Convert.ToInt32(trig) > 0;
                // Both lists are filled from FkSql, so Columna is always the column of this table
                // and TablaRef and ColumnaRef name the other side.
                foreach (var r in RowsSql(FkSql(db, objId, true)))
                    m.FksSalientes.Add(new FkRef { Columna = Convert.ToString(r[0]), TablaRef = Convert.ToString(r[1]), ColumnaRef = Convert.ToString(r[2]) });
                foreach (var r in RowsSql(FkSql(db, objId, false)))
                    m.FksEntrantes.Add(new FkRef { Columna = Convert.ToString(r[0]), TablaRef = Convert.ToString(r[1]), ColumnaRef = Convert.ToString(r[2]) });
                // Set only after every query has succeeded; when one fails, the fields filled
                // before it stay populated while Calculado stays unset.
                m.Calculado = true;
            }
            catch (Exception e)
            {
                // The message goes into the result as well as into the log, so callers can show
                // why no metadata was computed.
                m.Error = e.Message;
                ImportadorLogger.Warning("No se pudieron calcular metadatos de " + esquema + "." + tabla + ": " + e.Message);
            }
            return m;
        }

        /// <summary>
        /// Lista de los campos.
        /// </summary>
        /// <param name="esquema">Base de datos donde se encuentra la tabla.</param>
        /// <param name="tabla">Tabla donde se encuentran los campos.</param>
        /// <returns>DataTable con la información de los campos.</returns>
        public DataTable getCampos(string esquema, string tabla)
        {
            // Passes a null SQL schema, which quoteSchema renders as database..table on SQL
            // Server.
            return getCampos(esquema, null, tabla);
        }

        public DataTable getCampos(string esquema, string esquemaSql, string tabla)
        {
            DataTable schemaTable = new DataTable();
            // The pending reader is closed first because this method opens its own reader on the
            // same connection.
            this.CerrarLectorPendiente();
            var cmd = conexion.conexion.CreateCommand();
            DbDataReader dataReader = null;
            bool continuar = false;
            int timeout = 0;
            // Each failed attempt sleeps 200 ms and adds 200 to timeout; the loop runs while
            // timeout is at most 5000, which allows 26 attempts, after which timeout is 5200.
            int pause = 200;
            Exception lastError = null;
            cmd.Connection = conexion.conexion;

            string query = "";
            // Each dialect gets a query that returns no rows, so only the result shape is read. An
            // unknown Tipo leaves query empty, every attempt fails, and the method throws after
            // the full retry period.
            switch (Tipo)
            {
                case "Excel":
                    query = "SELECT * FROM " + quote(esquema) + "." + quote(tabla) + " WHERE FALSE";
                    break;
                case "MySQL":
                    query = "SELECT * FROM " + quote(esquema) + "." + quote(tabla) + " WHERE FALSE";
                    break;
                case "SQL Server":
                    query = "SELECT * FROM " + quoteSchema(esquema, esquemaSql, tabla) + " WHERE 1=2";
                    break;
                case "Oracle":
                    query = "SELECT * FROM " + quote(esquema) + "." + quote(tabla) + " WHERE 1=2";
                    break;
                case "PostgreSQL":
                    query = "SELECT * FROM " + quote(esquema) + "." + quote(tabla) + " WHERE FALSE";
                    break;
            }
            cmd.CommandText = query;
            while (!continuar && timeout <= 5000)
            {
                try
                {
                    // KeyInfo asks the provider for key and base-column information in the schema
                    // table as well as the column shapes.
                    dataReader = cmd.ExecuteReader(CommandBehavior.KeyInfo);
                    schemaTable = dataReader.GetSchemaTable();
                    continuar = true;
                }
                catch (Exception e)
                {
                    lastError = e;
                    System.Threading.Thread.Sleep(pause);
                    timeout += pause;
                }
            }
            // The reader is closed right away and never stored in _lastReader, so only the schema
            // table leaves this method.
            if (dataReader != null)
            {
                dataReader.Close();
            }
            // Agotados los reintentos se lanza con el último error en vez de devolver la tabla vacía.
            if (!continuar)
                throw new InvalidOperationException("getCampos agotó reintentos tras " + timeout + "ms.", lastError);
            // A string column with no positive size (Npgsql's text) is long, as the ODBC drivers report it.
            foreach (DataRow fila in schemaTable.Rows)
            {
                int tam;
                // A string column whose ColumnSize is not an integer, or is 0 or less, is flagged
                // IsLong; for example ColumnSize -1 gives IsLong = true. The column's ReadOnly
                // flag is cleared before writing.
                if (Equals(fila["DataType"], typeof(string)) && (!int.TryParse(fila["ColumnSize"].ToString(), out tam) || tam <= 0))
                {
                    schemaTable.Columns["IsLong"].ReadOnly = false;
                    fila["IsLong"] = true;
                }
            }
            return schemaTable;
        }

        /// <summary>
        /// Lanza un DataTable con una query
        /// </summary>
        /// <param name="query">Consulta sql.</param>
        /// <returns>El DataTable con la consulta.</returns>
        public DataTable DataTableQuery(string query)
        {
            // Loads the whole result into a DataTable and disposes the reader before returning;
            // unlike DataReaderQuery, it neither retries nor reopens a closed connection.
            DataTable lastResult = new DataTable();
            DbCommand cmd = conexion.conexion.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandTimeout = CommandTimeoutSeconds;
            using (DbDataReader dataReader = cmd.ExecuteReader())
            {
                lastResult.Load(dataReader);
            }
            return lastResult;
        }

        /// <summary>
        /// Lanza un DataReader con una query
        /// </summary>
        /// <param name="query">Consulta sql.</param>
        /// <returns>El DataReader con la consulta.</returns>
        public DbDataReader DataReaderQuery(string query)
        {
            // Returns an open reader that the caller reads; it stays recorded in _lastReader, so
            // the next command issued through this class closes it if the caller has not.
            this.CerrarLectorPendiente();
            var cmd = conexion.conexion.CreateCommand();
            cmd.CommandText = query;
            cmd.CommandTimeout = CommandTimeoutSeconds;
            int timeout = 0;
            int pause = 200;
            Exception lastError = null;
            const int maxTimeout = 30000;
            // The time spent in the failed attempts counts too, so a query that times out is not
            // run again.
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            // Retries every exception, not only connection problems, until about 30 seconds have
            // passed since the first attempt; only then is the last error rethrown inside an
            // InvalidOperationException.
            while (timeout <= maxTimeout)
            {
                try
                {
                    // Only a Closed connection is reopened; other states go straight to
                    // ExecuteReader, and any failure there is retried.
                    if (conexion.conexion.State == ConnectionState.Closed)
                    {
                        conexion.Conectar();
                    }
                    // Recording the reader is what lets CerrarLectorPendiente free the connection
                    // before the next command.
                    this._lastReader = cmd.ExecuteReader();
                    return this._lastReader;
                }
                catch (Exception e)
                {
                    lastError = e;
                    System.Threading.Thread.Sleep(pause);
                    // timeout is the elapsed time since the first attempt, including the time each
                    // failed command ran, so one query that blocks for 30 seconds ends the loop
                    // after a single attempt.
                    timeout = (int)reloj.ElapsedMilliseconds;
                }
            }
            // Agotados los reintentos se lanza con el último error en vez de devolver null.
            throw new InvalidOperationException(
                "DataReaderQuery agotó reintentos tras " + maxTimeout + "ms.", lastError);
        }


        /// <summary>
        /// Closes the pending reader and reopens a closed connection before running. A null result
        /// means no rows; DBNull means the first column of the first row held NULL.
        /// </summary>
        public object executeScalar(string query)
        {
            this.CerrarLectorPendiente();
            if (conexion.conexion.State == System.Data.ConnectionState.Closed)
                conexion.Conectar();
            DbCommand cmd = conexion.conexion.CreateCommand();
            cmd.CommandText = query;
            using (cmd)
            {
                cmd.CommandTimeout = CommandTimeoutSeconds;
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Método que se usa para poner los caracteres de encapsulación de una consulta.
        /// </summary>
        /// <param name="texto">Texto que se le concatenaran los caracteres.</param>
        /// <returns>Cadena con los caracteres añadidos.</returns>
        public string quote(string texto)
        {
            // Doubles every closing delimiter inside the name so it cannot end the identifier:
            // with chO "[" and chC "]", a]b becomes [a]]b]. When chC is empty the text is only
            // wrapped.
            if (!string.IsNullOrEmpty(chC) && texto != null)
            {
                texto = texto.Replace(chC, chC + chC);
            }
            return chO + texto + chC;
        }


        /// <summary>
        /// Método que se usa para poner los caracteres de encapsulación de una consulta para obtener el esquema de una tabla.
        /// </summary>
        /// <param name="schema">Texto que se le concatenaran los caracteres, en nuestro caso el schema o base de datos.</param>
        /// <param name="table">Texto que se le concatenaran los caracteres, en nuestro caso la tabla.</param>
        /// <returns>Cadena con los caracteres añadidos.</returns>
        public string quoteSchema(string schema, string table)
        {
            // Passes a null SQL schema, so on SQL Server the result uses the database..table form.
            return quoteSchema(schema, null, table);
        }

        public string quoteSchema(string schema, string esquemaSql, string table)
        {
            // The database part is always delimited; only SQL Server inserts a middle schema part.
            // Example with brackets: ("db", "s", "t") gives [db].[s].[t], and ("db", null, "t")
            // gives [db]..[t], which uses the user's default schema.
            string esquema = quote(schema);
            switch (Tipo)
            {
                case "Excel":
                    esquema += ".";
                    break;
                case "MySQL":
                    esquema += ".";
                    break;
                case "SQL Server":
                    // Cita por separado la pieza de esquema.
                    esquema += string.IsNullOrEmpty(esquemaSql) ? ".." : "." + quote(esquemaSql) + ".";
                    break;
                case "Oracle":
                    esquema += ".";
                    break;
                case "PostgreSQL":
                    esquema += ".";
                    break;
                default:
                    esquema += ".";
                    break;
            }
            return esquema + quote(table);
        }
        /// <summary>
        /// Obtiene el siguiente valor del contador en la tabla especificada.
        /// </summary>
        /// <param name="grupo">Número de grupo.</param>
        /// <param name="contador">Nombre del contador.</param>
        /// <param name="tablaContadores">Nombre de la tabla de contadores (LOGIC).</param>
        /// <returns>El entero en el contador.</returns>
        public int getIncremental(string grupo, string contador, string tablaContadores)
        {
            // -1 is returned when no row matches group, counter name and year; a counter that
            // exists always comes back as its stored value.
            int contadorValue = -1;
            // The year filter is always the current calendar year, taken from the local clock, not
            // from a parameter.
            int yearValue = DateTime.Today.Year;
            using (DbDataReader dataReader = DataReaderQuery("SELECT sysContadorValor  FROM " + tablaContadores + " WHERE sysGrupo = " + grupo + " AND sysNombreContador = '" + Esc(contador) + "' AND sysEjercicio = " + yearValue)) {
            if (dataReader.HasRows)
            {
                while (dataReader.Read())
                {
                    // When several rows match, the value read last is the one returned.
                    contadorValue = dataReader.GetInt32(0);
                }
            }
            }
            return contadorValue;
        }

        /// <summary>
        /// Método que busca en la consulta si se esta asociando un proyecto y un contacto del proyecto. En caso de haber metido una AA o siendo un alta
        /// coloca la variable respectiva que avisa sobre el movimiento.
        /// </summary>
        /// <param name="sql">Consulta sql.</param>
        /// <param name="CodigoEmpresa">Código de la empresa de LOGIC a buscar.</param>
        /// <param name="Ejercicio">Ejercicio a buscar.</param>
        /// <param name="Asiento">Número de asiento.</param>
        /// <param name="CodigoProyecto">Código del proyecto a buscar.</param>
        /// <returns>Un ArrayList con todos los posibles avisos.</returns>
        public ArrayList cargarConsultaSage(string sql, string CodigoEmpresa, string Ejercicio, string Asiento, string CodigoProyecto)
        {
            // Each string accumulates the AnalitPosicion values of the inserted rows for one
            // category, appended with no separator between them.
            string inserciones = "";
            string insercionesPerdido = "";
            string insercionesAveria = "";
            string insercionesAveriaSP = "";
            string insercionesTraspasos = "";
            string insercionesGranelO = "";
            string insercionesGranelC = "";
            // Tracks the latest FechaGrabacion among the inserted rows; MinValue means none was
            // seen and is returned as an empty string.
            DateTime fechaIns = DateTime.MinValue;
            this.CerrarLectorPendiente();
            // Reconnects when needed, because BeginTransaction below requires an open connection.
            if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                conexion.Conectar();
            DbConnection conn = conexion.conexion;
            // OUTPUT + transacción: los datos se leen de lo insertado
            // (inserted.AnalitPosicion/...). Todo o nada: fallo -> ROLLBACK.
            var tx = conn.BeginTransaction();
            try
            {
                // Every ';' splits the script, including one inside a string literal; blank pieces
                // are skipped, and each statement runs as its own command inside the transaction.
                foreach (string query in sql.Split(';'))
                {
                    string q = query.Trim();
                    if (q == "") continue;
                    // INSERT statements get the OUTPUT capture and end with a SELECT of the
                    // captured rows; any other statement runs unchanged.
                    string conOutput = InyectarOutputAnalitica(q);
                    using (var cmd = conn.CreateCommand())
                    {
                        // The command must be enlisted in the open local transaction, since a
                        // provider rejects commands on a connection that has a pending transaction
                        // they do not belong to.
                        cmd.Transaction = tx;
                        cmd.CommandText = conOutput;
                        cmd.CommandTimeout = CommandTimeoutSeconds;
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string apunte = dr["AnalitPosicion"] == DBNull.Value ? "" : dr["AnalitPosicion"].ToString();
                                string codProy = dr["CodigoProyecto"] == DBNull.Value ? "" : dr["CodigoProyecto"].ToString();
                                string comentario = dr["Comentario"] == DBNull.Value ? "" : dr["Comentario"].ToString();
                                try
                                {
                                    // A FechaGrabacion value that cannot be converted is ignored
                                    // rather than aborting the whole load.
                                    if (dr["FechaGrabacion"] != DBNull.Value)
                                    {
                                        DateTime fg = Convert.ToDateTime(dr["FechaGrabacion"]);
                                        if (fg > fechaIns) fechaIns = fg;
                                    }
                                }
                                catch { }
                                // Both tests are case-insensitive substring matches on the
                                // comment, so both flags can be true for the same row.
                                bool esPerdido = comentario.IndexOf("Perdido", StringComparison.OrdinalIgnoreCase) >= 0;
                                bool esAveria  = comentario.IndexOf("Averiado", StringComparison.OrdinalIgnoreCase) >= 0;
                                // The first matching branch wins: the two Alb_granel markers are
                                // checked before any project code, then lost, then damaged, and
                                // every row that matches nothing is counted as a transfer.
                                if (comentario.IndexOf("Alb_granel_o", StringComparison.OrdinalIgnoreCase) >= 0)
                                    insercionesGranelO += apunte;
                                else if (comentario.IndexOf("Alb_granel_c", StringComparison.OrdinalIgnoreCase) >= 0)
                                    insercionesGranelC += apunte;
                                else if (codProy == CodigoProyecto && esPerdido) inserciones += apunte;
                                else if (codProy == "GE7/PERD" && esPerdido) insercionesPerdido += apunte;
                                else if (codProy == CodigoProyecto && esAveria) insercionesAveria += apunte;
                                else if (codProy == "GE7/AV" && esAveria) insercionesAveriaSP += apunte;
                                else insercionesTraspasos += apunte;
                            }
                        }
                    }
                }
                // Reached only when every statement succeeded, so all the inserts are committed
                // together.
                tx.Commit();
            }
            catch (Exception ex)
            {
                // Any failure undoes every statement in the script; rollback errors are swallowed
                // so that the original exception is rethrown.
                try { tx.Rollback(); } catch { }
                ImportadorLogger.Error("cargarConsultaSage (OUTPUT/transacción) empresa=" + CodigoEmpresa + " ejercicio=" + Ejercicio + " asiento=" + Asiento, ex);
                throw;
            }
            finally
            {
                try { tx.Dispose(); } catch { }
            }
            // The order of items is fixed and read by position: 0 project lost, 1 fixed lost code,
            // 2 project damaged, 3 fixed damaged code, 4 latest timestamp, 5 transfers, 6
            // granel_o, 7 granel_c.
            ArrayList retorno = new ArrayList();
            retorno.Add(inserciones);
            retorno.Add(insercionesPerdido);
            retorno.Add(insercionesAveria);
            retorno.Add(insercionesAveriaSP);
            retorno.Add(fechaIns == DateTime.MinValue ? "" : fechaIns.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            retorno.Add(insercionesTraspasos);
            retorno.Add(insercionesGranelO);
            retorno.Add(insercionesGranelC);
            return retorno;
        }

        /// <summary>
        /// Ejecuta el script de reimputación de un asiento SAGE (sentencias separadas por ';')
        /// en una transacción explícita, leyendo con OUTPUT el AnalitPosicion de las filas
        /// insertadas.
        ///
        /// commit=true  -> graba las filas analíticas.
        /// commit=false -> ensayo: ejecuta el script y luego rollback.
        /// Devuelve el último AnalitPosicion hallado.
        /// </summary>
        public string reimputarApunteSage(string sq, bool commit)
        {
            // An empty or whitespace-only script returns an empty string without opening a
            // transaction.
            if (string.IsNullOrWhiteSpace(sq)) return "";
            string anaPosicion = "";
            this.CerrarLectorPendiente();
            if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                conexion.Conectar();
            DbConnection conn = conexion.conexion;
            // All statements share this transaction, so with commit=false the script runs
            // completely and is then rolled back, while the captured position is still returned.
            DbTransaction tx = conn.BeginTransaction();
            try
            {
                // El script puede tener varias sentencias separadas por ';'.
                foreach (string query in sq.Split(';'))
                {
                    string q = query.Trim();
                    if (q == "") continue;
                    string conOutput = InyectarOutputAnalitica(q);
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = conOutput;
                        cmd.CommandTimeout = CommandTimeoutSeconds;
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string ap = dr["AnalitPosicion"] == DBNull.Value ? "" : dr["AnalitPosicion"].ToString();
                                // Rows with an empty position are skipped; the value kept is the
                                // last non-empty one read across all statements.
                                if (!string.IsNullOrEmpty(ap)) anaPosicion = ap;
                            }
                        }
                    }
                }
                // On success the commit flag alone decides whether the inserts are kept or undone.
                if (commit) tx.Commit(); else tx.Rollback();
            }
            catch (Exception ex)
            {
                try { tx.Rollback(); } catch { }
                ImportadorLogger.Error("reimputarApunteSage (commit=" + commit.ToString() + ")", ex);
                throw;
            }
            finally
            {
                try { tx.Dispose(); } catch { }
            }
            return anaPosicion;
        }

        /// <summary>
        /// Alta de un proyecto en SAGE (dbo.Proyectos) con StatusProyectoLc=0,
        /// StatusAnalitica=0, TipoAnaliticaLc=1 y, si no llega nombre, «Alta automatica».
        /// Transaccional: commit=false deshace el alta. Devuelve las filas afectadas.
        /// </summary>
        public int crearProyectoSage(int empresa, string codigo, string nombre, bool commit)
        {
            // Se escapan a mano las comillas simples.
            string cod = (codigo ?? "").Replace("'", "''").Trim();
            // The name defaults to "Alta automatica" only when it is null or whitespace; otherwise
            // its quotes are doubled and it is trimmed.
            string nom = string.IsNullOrWhiteSpace(nombre) ? "Alta automatica" : nombre.Replace("'", "''").Trim();
            // Validated before the connection is touched, so an empty or whitespace-only code
            // starts no transaction.
            if (cod.Length == 0) throw new ArgumentException("CodigoProyecto vacío");
            this.CerrarLectorPendiente();
            if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                conexion.Conectar();
            DbConnection conn = conexion.conexion;
            DbTransaction tx = conn.BeginTransaction();
            try
            {
                int filas;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandTimeout = CommandTimeoutSeconds;
                    // The three status columns are fixed at 0, 0 and 1; the company number is an
                    // int and goes into the statement directly.
                    cmd.CommandText = "INSERT INTO [Logic].[dbo].[Proyectos] "
                        + "(CodigoEmpresa, CodigoProyecto, Proyecto, StatusProyectoLc, StatusAnalitica, TipoAnaliticaLc) "
                        + "VALUES (" + empresa.ToString() + ", '" + cod + "', '" + nom + "', 0, 0, 1)";
                    filas = cmd.ExecuteNonQuery();
                }
                if (commit) tx.Commit(); else tx.Rollback();
                // Returns the affected row count even after a rollback, so a dry run reports 1 for
                // an insert that would succeed.
                return filas;
            }
            catch (Exception ex)
            {
                try { tx.Rollback(); } catch { }
                ImportadorLogger.Error("crearProyectoSage (commit=" + commit.ToString()
                    + ") emp=" + empresa.ToString() + " cp=" + codigo, ex);
                throw;
            }
            finally { try { tx.Dispose(); } catch { } }
        }

        /// <summary>
        /// Todos los CodigoProyecto de la empresa en SAGE (dbo.Proyectos), en una sola consulta.
        /// </summary>
        public System.Data.DataTable getProyectosSage(int empresa)
        {
            this.CerrarLectorPendiente();
            if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                conexion.Conectar();
            // LTRIM/RTRIM en el SELECT: el conjunto de proyectos no depende de espacios de relleno.
            using (var cmd = conexion.conexion.CreateCommand())
            {
                // The result is a DataTable with one column, CodigoProyecto, trimmed on both
                // sides; a company with no projects gives an empty table.
                cmd.CommandText = "SELECT LTRIM(RTRIM(CodigoProyecto)) AS CodigoProyecto FROM [Logic].[dbo].[Proyectos] WHERE CodigoEmpresa=" + empresa.ToString();
                cmd.CommandTimeout = CommandTimeoutSeconds;
                var tbl = new System.Data.DataTable();
                using (var dr = cmd.ExecuteReader())
                    tbl.Load(dr);
                return tbl;
            }
        }

        /// <summary>
        /// Cuenta los apuntes analíticos de SAGE (AnaMovimientos) de la empresa, ejercicio y
        /// periodo con el comentario dado, filtrando opcionalmente por proyecto y asiento.
        /// Solo lectura.
        /// </summary>
        public int contarApunteSage(int empresa, int ejercicio, int periodo,
                                    string proyecto, string comentario,
                                    long asiento, bool usaAsiento, bool usaProyecto)
        {
            // Literales de texto escapados con Esc(); los enteros van directos.
            string where = "CodigoEmpresa=" + empresa.ToString()
                     + " AND Ejercicio=" + ejercicio.ToString()
                     + " AND NumeroPeriodo=" + periodo.ToString()
                     + " AND Comentario=N'" + Esc(comentario) + "'";
            // The project filter is applied only when usaProyecto is set; when it is, a null
            // project is escaped to an empty string and matches only empty codes.
            if (usaProyecto) where += " AND CodigoProyecto=N'" + Esc(proyecto) + "'";
            // The asiento value is ignored unless usaAsiento is true, so 0 never becomes a filter
            // by accident.
            if (usaAsiento)  where += " AND Asiento=" + asiento.ToString();
            object o = executeScalar("SELECT COUNT(*) FROM [Logic].[dbo].[AnaMovimientos] WHERE " + where);
            // COUNT(*) always returns a row; the null and DBNull checks map any other outcome to
            // 0.
            return (o == null || o == DBNull.Value) ? 0 : Convert.ToInt32(o);
        }

        /// <summary>
        /// Comprueba que la tabla origen existe físicamente. Devuelve null si no procede
        /// comprobar (proveedor distinto de SQL Server, tabla vacía o error), true/false si
        /// se pudo consultar.
        /// </summary>
        public bool? existeTablaOrigen(string esquema, string tabla)
        {
            try
            {
                // null means the check was not made (not SQL Server, no table name, or any
                // exception); true or false come only from a successful query.
                if (Tipo != "SQL Server") return null;
                if (string.IsNullOrEmpty(tabla)) return null;
                this.CerrarLectorPendiente();
                if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                    conexion.Conectar();
                // With no SQL schema the name becomes [db]..[t], so OBJECT_ID looks in the user's
                // default schema of that database.
                string qualified = quoteSchema(esquema, tabla);
                // The delimited name is embedded in a string literal, so its single quotes are
                // doubled a second time on top of the identifier escaping.
                object o = executeScalar("SELECT CASE WHEN OBJECT_ID('" + qualified.Replace("'", "''") + "') IS NULL THEN 0 ELSE 1 END");
                if (o == null || o == DBNull.Value) return null;
                return Convert.ToInt32(o) != 0;
            }
            catch { return null; }
        }

        /// <summary>
        /// Envuelve un INSERT con OUTPUT para leer lo insertado: añade la cláusula
        /// «OUTPUT ... INTO @o» justo antes del VALUES/SELECT del INSERT y un SELECT final
        /// que devuelve AnalitPosicion, CodigoProyecto, Comentario y FechaGrabacion.
        /// Las sentencias sin ese patrón se devuelven tal cual.
        /// </summary>
        private static string InyectarOutputAnalitica(string insertSql)
        {
            // Finds the first closing parenthesis followed by VALUES or SELECT, case-insensitive,
            // which in INSERT INTO T (a,b) VALUES (1,2) is the one that ends the column list.
            Match m = Regex.Match(insertSql, @"\)\s*(VALUES|SELECT)\b", RegexOptions.IgnoreCase);
            if (!m.Success) return insertSql;
            // pos points just past that parenthesis, so the OUTPUT clause lands between the column
            // list and VALUES or SELECT.
            int pos = m.Index + 1;
            // The result declares @o, runs the INSERT with OUTPUT into @o, and then selects from
            // @o; for example INSERT INTO T (a) VALUES (1) becomes DECLARE @o ...; INSERT INTO T
            // (a) OUTPUT inserted.AnalitPosicion, ... INTO @o VALUES (1); SELECT ... FROM @o;. The
            // position GUID is cast to nvarchar(36) so readers get a string.
            return "DECLARE @o TABLE (AnalitPosicion uniqueidentifier, CodigoProyecto nvarchar(20), Comentario nvarchar(80), FechaGrabacion datetime); "
                 + insertSql.Substring(0, pos)
                 + " OUTPUT inserted.AnalitPosicion, inserted.CodigoProyecto, inserted.Comentario, inserted.FechaGrabacion INTO @o "
                 + insertSql.Substring(pos)
                 + "; SELECT CAST(AnalitPosicion AS nvarchar(36)) AS AnalitPosicion, CodigoProyecto, Comentario, FechaGrabacion FROM @o;";
        }

        /// <summary>
        /// Actualiza el siguiente valor del contador en base de datos.
        /// </summary>
        /// <param name="grupo">Número de grupo.</param>
        /// <param name="contador">Nombre del contador.</param>
        /// <param name="tablaContadores">Nombre de la tabla de contadores (LOGIC).</param>
        /// <param name="nuevoValor">Número al que se le asginara en la tabla.</param>
        public void setIncremental(string grupo, string contador, string tablaContadores, int nuevoValor)
        {
            // Like getIncremental, this targets only the current calendar year's row.
            int yearValue = DateTime.Today.Year;
            // executeScalar is used to run the UPDATE; its return value is discarded, and if no
            // row matches nothing changes and no error is raised.
            this.executeScalar("UPDATE " + tablaContadores + " SET sysContadorValor =  " + nuevoValor + " WHERE sysGrupo = " + grupo + " AND sysNombreContador = '" + Esc(contador) + "' AND sysEjercicio = " + yearValue);
        }

        /// <summary>
        /// Carga en SAGE (AnaMovimientos) la analítica de un periodo. Reserva de una vez en
        /// lsysContadores tantos números de asiento ASIENTOANA como asientos trae el plan,
        /// inserta los apuntes de cada asiento con OUTPUT y asigna a cada apunte del plan
        /// el AnalitPosicion capturado. Una sola transacción: commit=false deshace todo y
        /// cualquier fallo hace ROLLBACK total. Devuelve el primer asiento asignado
        /// (0 si no hay asientos).
        /// </summary>
        public long cargarPeriodoAnaliticaSage(List<AsientoAnaliticaPlan> asientos, int ejercicioContador, bool commit, Action<int, int> progreso)
        {
            // A null or empty plan returns 0 without connecting or touching the counter.
            if (asientos == null || asientos.Count == 0) return 0;
            this.CerrarLectorPendiente();
            if (conexion.conexion == null || conexion.conexion.State != ConnectionState.Open)
                conexion.Conectar();
            DbConnection conn = conexion.conexion;
            DbTransaction tx = conn.BeginTransaction();
            try
            {
                long ultimoAsiento;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandTimeout = CommandTimeoutSeconds;
                    // One batch reads the counter under UPDLOCK and HOLDLOCK, adds the number of
                    // asientos and returns the old value. The lock on the row is kept until the
                    // transaction ends, so another transaction running the same batch waits
                    // instead of reserving the same numbers.
                    cmd.CommandText = "DECLARE @v int; SELECT @v = sysContadorValor FROM LOGIC.dbo.lsysContadores WITH (UPDLOCK, HOLDLOCK)  WHERE sysGrupo = 1001 AND sysNombreContador = 'ASIENTOANA' AND sysEjercicio = " + ejercicioContador.ToString()
                        + "; UPDATE LOGIC.dbo.lsysContadores SET sysContadorValor = @v + " + asientos.Count.ToString()
                        + " WHERE sysGrupo = 1001 AND sysNombreContador = 'ASIENTOANA' AND sysEjercicio = " + ejercicioContador.ToString()
                        + "; SELECT @v;";
                    object valor = cmd.ExecuteScalar();
                    if (valor == null || valor == DBNull.Value)
                        throw new InvalidOperationException("Contador ASIENTOANA no encontrado en lsysContadores (grupo 1001, ejercicio " + ejercicioContador.ToString() + ").");
                    // A missing counter row makes @v NULL, which the check above turns into an
                    // exception and therefore a full rollback.
                    ultimoAsiento = Convert.ToInt64(valor);
                }
                for (int i = 0; i < asientos.Count; i++)
                {
                    AsientoAnaliticaPlan asiento = asientos[i];
                    // Numbers follow the old counter value: if it was 500 and the plan has 3
                    // asientos, the counter becomes 503 and the asientos get 501, 502 and 503.
                    asiento.AsientoAsignado = ultimoAsiento + 1 + i;
                    var sb = new StringBuilder();
                    // Each asiento is sent as one batch: one INSERT per apunte, each with OUTPUT
                    // into the same @o, then a single SELECT that returns every captured row.
                    sb.Append("DECLARE @o TABLE (AnalitPosicion uniqueidentifier, CodigoProyecto nvarchar(20), Comentario nvarchar(80), FechaGrabacion datetime); ");
                    foreach (ApunteAnaliticaPlan apunte in asiento.Apuntes)
                    {
                        sb.Append("INSERT INTO [Logic].[dbo].[AnaMovimientos] ([CodigoEmpresa], [Ejercicio], [Asiento], [AnaCodigoCuenta], [CodigoProyecto], [ImporteAsiento], [Comentario], [FechaAsiento], [IdDelegacion], [NumeroPeriodo], [FechaGrabacion], [TipoEntrada], [StatusAcumulado], [StatusGenerado], [FactorCambio]) ");
                        sb.Append("OUTPUT inserted.AnalitPosicion, inserted.CodigoProyecto, inserted.Comentario, inserted.FechaGrabacion INTO @o ");
                        // Every value is sent as an escaped string literal, including the numeric
                        // ones; the date string is parsed with CONVERT style 120 and
                        // FechaGrabacion is set by the server. An empty IdDelegacion becomes "1".
                        sb.Append("VALUES ('1001', '" + Esc(asiento.Ejercicio) + "', '" + asiento.AsientoAsignado.ToString()
                            + "', '60200000', '" + Esc(apunte.Proyecto) + "', '" + Esc(apunte.Importe) + "', '" + Esc(apunte.Comentario)
                            + "', CONVERT(Datetime, '" + Esc(asiento.Fecha) + "', 120), '"
                            + Esc(string.IsNullOrEmpty(apunte.IdDelegacion) ? "1" : apunte.IdDelegacion) + "', '" + Esc(asiento.Periodo)
                            + "', CURRENT_TIMESTAMP, 'CO', '-1', '-1', '0'); ");
                    }
                    // This SELECT does not return FechaGrabacion; only position, project and
                    // comment are needed for matching.
                    sb.Append("SELECT CAST(AnalitPosicion AS nvarchar(36)) AS AnalitPosicion, CodigoProyecto, Comentario FROM @o;");
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandTimeout = CommandTimeoutSeconds;
                        cmd.CommandText = sb.ToString();
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                string uid = dr["AnalitPosicion"] == DBNull.Value ? "" : dr["AnalitPosicion"].ToString();
                                string codProy = dr["CodigoProyecto"] == DBNull.Value ? "" : dr["CodigoProyecto"].ToString();
                                string comentario = dr["Comentario"] == DBNull.Value ? "" : dr["Comentario"].ToString();
                                foreach (ApunteAnaliticaPlan apunte in asiento.Apuntes)
                                {
                                    // Each returned row goes to the first apunte of the asiento
                                    // that has no Uid yet and has the same project and the same
                                    // trimmed comment; skipping apuntes that already have a Uid
                                    // lets identical apuntes each receive a different position.
                                    if (string.IsNullOrEmpty(apunte.Uid) && apunte.Proyecto == codProy
                                        && (apunte.Comentario ?? "").Trim() == comentario.Trim())
                                    {
                                        apunte.Uid = uid;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Every apunte must have received a position; one left without a Uid throws,
                    // which rolls back the entire period, counter reservation included.
                    foreach (ApunteAnaliticaPlan apunte in asiento.Apuntes)
                    {
                        if (string.IsNullOrEmpty(apunte.Uid))
                            throw new InvalidOperationException("Asiento " + asiento.AsientoAsignado.ToString()
                                + ": apunte sin UID capturado (proyecto=" + apunte.Proyecto + ", comentario=" + apunte.Comentario + ").");
                    }
                    // Called after each asiento with (done, total), for example (1, 3) after the
                    // first of three.
                    if (progreso != null) progreso(i + 1, asientos.Count);
                }
                // commit=false runs the whole load, including the counter update, and then undoes
                // all of it, yet the Uid and AsientoAsignado values stay set on the plan objects.
                if (commit) tx.Commit(); else tx.Rollback();
                // Returns the first number assigned, 501 in the example above, whether or not the
                // work was committed.
                return ultimoAsiento + 1;
            }
            catch (Exception ex)
            {
                // Any error rolls back the counter update and every insert of every asiento; the
                // plan objects may still hold numbers and Uids from before the failure.
                try { tx.Rollback(); } catch { }
                ImportadorLogger.Error("cargarPeriodoAnaliticaSage (commit=" + commit.ToString() + ", asientos="
                    + asientos.Count.ToString() + "): ROLLBACK total, SAGE intacto.", ex);
                throw;
            }
            finally { try { tx.Dispose(); } catch { } }
        }

        /// <summary>
        /// Número de apuntes e importe total en SAGE (AnaMovimientos) del ejercicio y periodo
        /// cuyos comentarios casan con alguno de los patrones LIKE dados.
        /// </summary>
        public DataTable verificarPeriodoAnaliticaSage(int ejercicio, int periodo, string[] comentarioLike)
        {
            var condiciones = new List<string>();
            foreach (string patron in comentarioLike)
            {
                // Only single quotes are escaped, so % and _ in each pattern keep their LIKE
                // meaning.
                condiciones.Add("Comentario LIKE '" + Esc(patron) + "'");
            }
            // CodigoEmpresa is fixed at 1001, and the patterns are joined with OR inside one
            // parenthesis, so a row is counted if any pattern matches; SUM is wrapped in ISNULL so
            // that no matches gives importe 0.
            string sql = "SELECT COUNT(*) AS apuntes, ISNULL(SUM(ImporteAsiento),0) AS importe FROM LOGIC.dbo.AnaMovimientos WHERE CodigoEmpresa = 1001 AND Ejercicio = "
                + ejercicio.ToString() + " AND NumeroPeriodo = " + periodo.ToString()
                + " AND (" + string.Join(" OR ", condiciones.ToArray()) + ")";
            return DataTableQuery(sql);
        }

        /// <summary>Duplica las comillas simples para un literal SQL (null => "").</summary>
        private static string Esc(string s)
        {
            // Doubles each single quote, so a'b becomes a''b, and turns null into an empty string.
            return (s ?? "").Replace("'", "''");
        }
    }
}
