using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace ImportadorBD.Datos
{
	public partial class ConexionServidor
	{
		/// <summary>
		/// Lists recent imports with display-ready columns. It builds the WHERE from the optional
		/// server, program and execution filters, runs one query capped by limit, then fixes the
		/// Motivo and Manual columns in the returned table. With agrupar it still keeps the newest
		/// limit rows by Id; only their order changes to server, program, then Id descending.
		/// </summary>
		public DataTable getAllImportacionesView(int limit, string servidor = null, bool agrupar = true,
			string programa = null, long idEjecucion = 0)
		{
			// The Motivo column exists in the SELECT only when this check passes; otherwise it is
			// added empty after execution, so callers see a Motivo column either way.
			bool tieneMonitor = TieneColumnasMonitor();
			string columnasMonitor = tieneMonitor
				? "IFNULL(i.mensaje_error,'') AS `Motivo`,\n"
				: "";

			// The numeric state id travels next to the state text in Estado, so code reading the
			// grid can test the state without parsing display text.
			string columnaEstadoRaw = "i.id_estado AS `id_estado_`,\n";

			bool has_servidor = !string.IsNullOrEmpty(servidor)
				&& servidor.ToUpperInvariant() != "TODOS";
			bool has_programa = !string.IsNullOrEmpty(programa)
				&& programa.ToUpperInvariant() != "TODOS";

			List<string> where_parts = new List<string>();
			if (has_servidor) where_parts.Add("se.nombre = @servidor");
			if (has_programa) where_parts.Add("p.nombre = @programa");
			// idEjecucion of 0 or less means no execution filter, which is why 0 is the default.
			bool has_idEjec = idEjecucion > 0;
			if (has_idEjec) where_parts.Add("i.id_programa_ejecucion = @idEjec");
			// The parts are joined with AND. For example, server plus execution gives "WHERE
			// se.nombre = @servidor AND i.id_programa_ejecucion = @idEjec".
			string wherePart = where_parts.Count > 0
				? "WHERE " + string.Join(" AND ", where_parts) + "\n"
				: "";

			string campo_origen = "registros_origen";   // siempre origen
			string campo_procesados = "registros_escritos"; // siempre procesados

			// Duración uses fh_fin, or NOW() while the import is still open. For 125 seconds it
			// gives FLOOR(125/60)=2 and MOD 5, padded to "2 min y 05 seg". R/S for 1000 rows
			// written in 200 s is 5. Tiempo restante is only computed for id_estado 2: with 3000
			// returned rows, 1000 written and a rate of 5, it is 2000/5 = 400 s, shown as
			// 00:06:40. In Modo, borrado previo, whether from the volcado or forced by the
			// program, wins over an incremental field.
			string query = "SELECT\n" +
				"i.id_importacion AS `Id`,\n" +
				"e.estado AS `Estado`,\n" +
				columnasMonitor +
				columnaEstadoRaw +
				"IFNULL(se.nombre, '-') AS `Servidor`,\n" +
				"DATE_FORMAT(i.fh_inicio, '%d/%m/%Y %H:%i:%s') AS `Inicio`,\n" +
				"DATE_FORMAT(i.fh_fin, '%d/%m/%Y %H:%i:%s') AS `Fin`,\n" +
				"CONCAT(FLOOR(TIME_TO_SEC(TIMEDIFF(IFNULL(i.fh_fin, NOW()), i.fh_inicio)) / 60), ' min y ', " +
					"LPAD(MOD(TIME_TO_SEC(TIMEDIFF(IFNULL(i.fh_fin, NOW()), i.fh_inicio)), 60), 2, '0'), ' seg') AS `Duración`,\n" +
				$"i.{campo_origen} AS `R. devueltos`,\n" +
				$"i.{campo_procesados} AS `R. procesados`,\n" +
				"IFNULL(ROUND(IFNULL(i." + campo_procesados + ", 0) / TIME_TO_SEC(TIMEDIFF(IFNULL(i.fh_fin, NOW()), i.fh_inicio)), 0), '-') AS `R/S`,\n" +
				"IF(i.id_estado = 2, TIME_FORMAT(SEC_TO_TIME((" + "i." + campo_origen + " - i." + campo_procesados + ") / ROUND(IFNULL(i." + campo_procesados + ", 0) / TIME_TO_SEC(TIMEDIFF(IFNULL(i.fh_fin, NOW()), i.fh_inicio)), 0)), '%H:%i:%s'), \"-\") AS `Tiempo restante`,\n" +
				"IF(i.is_manual = 1, 'true', 'false') AS `Manual`,\n" +
				"IFNULL(p.nombre, '-') AS `Programa`,\n" +
				"IF(v.borrado_previo = 1 OR IFNULL(p.forzar_borrado_previo, 0) = 1, 'Sí', 'No') AS `Borrado previo`,\n" +
				"CASE\n" +
				"WHEN v.borrado_previo = 1 OR IFNULL(p.forzar_borrado_previo, 0) = 1 THEN 'Completa'\n" +
				"WHEN v.incremental_campo IS NOT NULL AND v.incremental_campo <> '' THEN 'Incremental'\n" +
				"ELSE 'Completa'\n" +
				"END AS `Modo`,\n" +
				"IF(v.sync_troceado = 1, 'Sí', 'No') AS `Troceado`,\n" +
				"CONCAT(v.esquema_destino, ' -> ', v.tabla_destino) AS `Tabla destino`\n" +
				"FROM\n" +
				"importador.importaciones AS i\n" +
				"INNER JOIN importador.estados AS e ON i.id_estado = e.id_estado\n" +
				"LEFT JOIN importador.programas AS p ON i.id_programa = p.id_programa\n" +
				"LEFT JOIN importador.servidores AS se ON se.id_servidor = p.id_servidor_ejecucion\n" +
				"INNER JOIN importador.volcados AS v On i.id_volcado = v.id_volcado\n" +
				wherePart +
				"ORDER BY\n" +
				"i.id_importacion DESC\n" +
				"LIMIT @limit";

			// Envolver en subquery para permitir ORDER BY cuando se agrupa
			if (agrupar)
			{
				// The inner query's ORDER BY Id DESC with LIMIT chooses which rows come back; the
				// outer ORDER BY only rearranges those rows for grouping in the grid.
				query = "SELECT * FROM (\n" + query + "\n) AS t\n" +
					"ORDER BY t.`Servidor` ASC, t.`Programa` ASC, t.`Id` DESC";
			}

			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			if (has_servidor)
				ConexionDB.addParameter("@servidor", servidor, DbType.String, ref Query);
			if (has_programa)
				ConexionDB.addParameter("@programa", programa, DbType.String, ref Query);
			if (has_idEjec)
				ConexionDB.addParameter("@idEjec", idEjecucion, DbType.Int64, ref Query);
			// The limit is always bound, so the inner LIMIT @limit never has a missing parameter.
			ConexionDB.addParameter("@limit", limit, DbType.UInt32, ref Query);

			DataTable dtable = ConexionDB.ExecuteDataTable(Query);

			// Asegurar columna Motivo si la consulta no la devolvió
			if (!tieneMonitor)
			{
				// This runs only on the path where the SELECT left Motivo out; the Contains check
				// keeps a second Add from throwing.
				if (!dtable.Columns.Contains("Motivo"))
					dtable.Columns.Add("Motivo", typeof(string));
			}

			// Manual comes from SQL as the text 'true' or 'false'; it is copied into a real bool
			// column so the grid can show it as a check box.
			dtable.Columns.Add("Manual_", typeof(bool));
			foreach (DataRow dr in dtable.Rows)
			{
				dr["Manual_"] = bool.Parse(dr["Manual"].ToString());
			}
			// The old text column must be removed before the rename below, because a DataTable
			// rejects two columns with the same name.
			dtable.Columns.Remove("Manual");
			// Moves Manual to third from the end. With the Motivo column from SQL, it lands
			// between Modo and Troceado. When Motivo is added later it sits last, so Manual lands
			// between Troceado and Tabla destino.
			dtable.Columns["Manual_"].SetOrdinal(dtable.Columns.Count - 3);
			dtable.Columns["Manual_"].ColumnName = "Manual";

			return dtable;
		}

		/// <summary>
		/// Lists program executions newest first, capped by limit, with the same server and program
		/// filter rule as the imports view. Unlike that view, it has no grouping and no
		/// post-processing of the returned table.
		/// </summary>
		public DataTable getAllEjecucionesView(int limit, string servidor = null, string programa = null)
		{
			bool has_servidor = !string.IsNullOrEmpty(servidor)
				&& servidor.ToUpperInvariant() != "TODOS";
			bool has_programa = !string.IsNullOrEmpty(programa)
				&& programa.ToUpperInvariant() != "TODOS";

			List<string> wherePartsEj = new List<string>();
			if (has_servidor) wherePartsEj.Add("se.nombre = @servidor");
			if (has_programa) wherePartsEj.Add("p.nombre = @programa");
			string wherePartEj = wherePartsEj.Count > 0
				? "WHERE " + string.Join(" AND ", wherePartsEj) + "\n"
				: "";

			// estado appears twice: Estado for display and estado_ as the raw copy for code.
			// Duración is '-' when fh_inicio is NULL and runs to NOW() while fh_fin is NULL. Proc
			// is three-valued: '-' for NULL, 'Sí' for 1, 'No' otherwise.
			string query = "SELECT\n" +
				"pe.id_programa_ejecucion AS `Id`,\n" +
				"pe.estado AS `Estado`,\n" +
				"pe.estado AS `estado_`,\n" +
				"IFNULL(p.nombre, '-') AS `Programa`,\n" +
				"IFNULL(se.nombre, '-') AS `Servidor`,\n" +
				"IFNULL(pe.host_name, '-') AS `Host`,\n" +
				"DATE_FORMAT(pe.fh_inicio, '%d/%m/%Y %H:%i:%s') AS `Inicio`,\n" +
				"DATE_FORMAT(pe.fh_fin, '%d/%m/%Y %H:%i:%s') AS `Fin`,\n" +
				"IF(pe.fh_inicio IS NULL, '-', CONCAT(FLOOR(TIME_TO_SEC(TIMEDIFF(IFNULL(pe.fh_fin, NOW()), pe.fh_inicio)) / 60), ' min y ', " +
					"LPAD(MOD(TIME_TO_SEC(TIMEDIFF(IFNULL(pe.fh_fin, NOW()), pe.fh_inicio)), 60), 2, '0'), ' seg')) AS `Duración`,\n" +
				"pe.n_volcados AS `Volcados`,\n" +
				"pe.n_ok AS `OK`,\n" +
				"pe.n_error AS `Error`,\n" +
				"CASE WHEN pe.procedimiento_ok IS NULL THEN '-' WHEN pe.procedimiento_ok = 1 THEN 'Sí' ELSE 'No' END AS `Proc`,\n" +
				"IF(pe.es_manual = 1, 'Sí', 'No') AS `Manual`\n" +
				"FROM\n" +
				"importador.programas_ejecuciones AS pe\n" +
				"LEFT JOIN importador.programas AS p ON pe.id_programa = p.id_programa\n" +
				"LEFT JOIN importador.servidores AS se ON se.id_servidor = p.id_servidor_ejecucion\n" +
				wherePartEj +
				"ORDER BY pe.id_programa_ejecucion DESC\n" +
				"LIMIT @limit";

			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			if (has_servidor)
				ConexionDB.addParameter("@servidor", servidor, DbType.String, ref Query);
			if (has_programa)
				ConexionDB.addParameter("@programa", programa, DbType.String, ref Query);
			ConexionDB.addParameter("@limit", limit, DbType.UInt32, ref Query);

			return ConexionDB.ExecuteDataTable(Query);
		}

		/// <summary>
		/// Re-encrypts the password for every servidores row of the given user whose stored value
		/// is NULL, decrypts to NULL or empty text, or decrypts to the literal text
		/// 'System.Byte[]'. Rows whose password decrypts to anything else are left alone. It
		/// returns the affected row count, 0 without touching the database when either argument is
		/// null or empty, and -1 after logging a failure.
		/// </summary>
		public int repararPasswordCorrupta(string usuario, string password)
		{
			if (string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(password))
				return 0;
			DbCommand Query = ConexionDB.CreateCommand();
			// The key expression here must stay identical to the one in getServidorParaEdicion and
			// in the WHERE conditions; a different key would make AES_DECRYPT return NULL.
			Query.CommandText = "UPDATE servidores SET `password` = AES_ENCRYPT(@pwd, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) WHERE usuario = @user AND (" +
				"  `password` IS NULL OR " +
				"  CONVERT(AES_DECRYPT(`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) USING utf8) IS NULL OR " +
				"  CONVERT(AES_DECRYPT(`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) USING utf8) = '' OR " +
				"  CONVERT(AES_DECRYPT(`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) USING utf8) = 'System.Byte[]')";

			DbParameter dbParameter = Query.CreateParameter();
			dbParameter.ParameterName = "@pwd";
			dbParameter.DbType = DbType.String;
			dbParameter.Value = password;
			Query.Parameters.Add(dbParameter);
			dbParameter = Query.CreateParameter();
			dbParameter.ParameterName = "@user";
			dbParameter.DbType = DbType.String;
			dbParameter.Value = usuario;
			Query.Parameters.Add(dbParameter);

			try
			{
				return ConexionDB.ExecuteNonQuery(Query, false);
			}
			catch (Exception ex)
			{
				DatosTrace.Error("repararPasswordCorrupta", ex);
				return -1;
			}
		}

		/// <summary>
		/// Reads one server for editing, with its password decrypted to utf8 text by the same key
		/// expression used in repararPasswordCorrupta. An unknown id gives an empty table.
		/// </summary>
		public DataTable getServidorParaEdicion(int id_servidor)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "SELECT id_servidor, ip, nombre, puerto, usuario, " +
				"CONVERT(AES_DECRYPT(`password`, SHA2('CLAVE_CIFRADO_PLACEHOLDER',224)) USING utf8) AS `password`, host_name, ip_pre, puerto_pre " +
				"FROM servidores WHERE id_servidor = @id";
			DbParameter param = Query.CreateParameter();
			param.ParameterName = "@id";
			param.DbType = DbType.Int32;
			param.Value = id_servidor;
			Query.Parameters.Add(param);
			return ConexionDB.ExecuteDataTable(Query);
		}

		/// <summary>
		/// Stores the flag as 1 or 0. It returns true whenever no exception occurs, even if no
		/// program has that id, because the affected-row count is ignored.
		/// </summary>
		public bool updateProgramaContinuarSiError(int id_programa, bool continuar)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "UPDATE programas SET continuar_si_error = @c WHERE id_programa = @id";
			DbParameter param = Query.CreateParameter();
			param.ParameterName = "@c";
			param.DbType = DbType.Int32;
			param.Value = continuar ? 1 : 0;
			Query.Parameters.Add(param);
			param = Query.CreateParameter();
			param.ParameterName = "@id";
			param.DbType = DbType.Int32;
			param.Value = id_programa;
			Query.Parameters.Add(param);
			try { ConexionDB.ExecuteNonQuery(Query, false); return true; }
			catch (Exception ex) { DatosTrace.Error("updateProgramaContinuarSiError", ex); return false; }
		}

		/// <summary>
		/// Same shape as updateProgramaContinuarSiError: 1 or 0 into forzar_borrado_previo, with
		/// true unless the command throws.
		/// </summary>
		public bool updateProgramaForzarBorradoPrevio(int id_programa, bool forzar)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "UPDATE programas SET forzar_borrado_previo = @c WHERE id_programa = @id";
			DbParameter param = Query.CreateParameter();
			param.ParameterName = "@c";
			param.DbType = DbType.Int32;
			param.Value = forzar ? 1 : 0;
			Query.Parameters.Add(param);
			param = Query.CreateParameter();
			param.ParameterName = "@id";
			param.DbType = DbType.Int32;
			param.Value = id_programa;
			Query.Parameters.Add(param);
			try { ConexionDB.ExecuteNonQuery(Query, false); return true; }
			catch (Exception ex) { DatosTrace.Error("updateProgramaForzarBorradoPrevio", ex); return false; }
		}

		/// <summary>
		/// Lists programs with their schedule text, volcado count and execution server. The two
		/// 'true'/'false' text columns are turned into bool columns and the last three columns are
		/// reordered and renamed.
		/// </summary>
		public DataTable getAllProgramasView(string servidor = null)
		{
			bool has_servidor = !string.IsNullOrEmpty(servidor)
				&& servidor.ToUpperInvariant() != "TODOS";

			// These hold fixed table and column names that are spliced into the JOIN and the CASE
			// below.
			string periocidad = "periodicidad";
			string id_periocidad = "id_periodicidad";
			string id_periocidad_programa = "id_periodicidad";
			// The LEFT JOIN to programas_volcados plus GROUP BY p.id_programa gives one row per
			// program; COUNT over pv.id_volcado yields 0 for a program without volcados. The
			// schedule CASE handles ids 1 to 4: id 2 with fh_inicio at 08:30 gives 'diariamente a
			// las 08:30', and any other id gives NULL. A server filter in WHERE also drops
			// programs that have no server.
			string query = "SELECT\n" +
				"p.id_programa AS Id,\n" +
				"p.nombre AS Nombre,\n" +
				"pe.nombre AS Periocidad,\n" +
				"DATE_FORMAT(p.fh_inicio, '%d/%m/%Y %H:%i:%s') AS Inicio,\n" +
				"DATE_FORMAT(p.fh_fin, '%d/%m/%Y %H:%i:%s') AS Fin,\n" +
				"c.nombre AS `Conexión`,\n" +
				"COUNT(pv.id_volcado) AS `Nº Volcados`,\n" +
				"IF(p.habilitado = 1, 'true', 'false') AS Habilitado,\n" +
				"IF(p.forzar_borrado_previo = 1, 'Sí', '') AS `Forzar Borrado`,\n" +
				"p.procedimiento as Procedimiento,\n" +
				"IF(p.ejecutar_proc_siempre = 1, 'true', 'false') AS ejecutar_proc_siempre,\n" +
				"CASE p." + id_periocidad + "\n" +
				"WHEN 1 THEN CONCAT('entre las ',DATE_FORMAT(p.intradiario_hora_desde, '%H:%i'),' y las ',DATE_FORMAT(p.intradiario_hora_hasta, '%H:%i'), ' cada ', p.intradiario_intervalo_minutos, ' minutos')\n" +
				"WHEN 2 THEN CONCAT('diariamente a las ', DATE_FORMAT(p.fh_inicio, '%H:%i'))\n" +
				"WHEN 3 THEN CONCAT('semanalmente los ', NOMBRE_SEMANA(DATE_FORMAT(p.fh_inicio, '%w')), ' a las ', DATE_FORMAT(p.fh_inicio, '%H:%i'))\n" +
				"WHEN 4 THEN CONCAT('mensualmente el día ', DATE_FORMAT(p.fh_inicio, '%e'), ' a las ', DATE_FORMAT(p.fh_inicio, '%H:%i'))\n" +
				"END AS `DetaEjecutar_Solo_OKlle`,\n" +
				"s.nombre AS servidor\n" +
				"FROM\n" +
				"programas AS p\n" +
				"INNER JOIN " + periocidad + " AS pe ON p." + id_periocidad + " = pe." + id_periocidad_programa + "\n" +
				"INNER JOIN conexiones AS c ON p.id_conexion = c.id_conexion\n" +
				"LEFT JOIN programas_volcados AS pv ON p.id_programa = pv.id_programa\n" +
				"LEFT JOIN servidores AS s ON s.id_servidor = p.id_servidor_ejecucion\n" +
				(has_servidor ? "WHERE s.nombre = @servidor\n" : "") +
				"GROUP BY\n" +
				"p.id_programa";
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			if (has_servidor)
				ConexionDB.addParameter("@servidor", servidor, DbType.String, ref Query);

			DataTable dtable = ConexionDB.ExecuteDataTable(Query);

			// The new bool columns are added before the text ones are removed, so each row can be
			// parsed from the 'true'/'false' strings.
			dtable.Columns.Add("ejecutar_proc_siempre_", typeof(bool));
			dtable.Columns.Add("Habilitado_", typeof(bool));
			foreach (DataRow dr in dtable.Rows)
			{
				dr["ejecutar_proc_siempre_"] = bool.Parse(dr["ejecutar_proc_siempre"].ToString());
				dr["Habilitado_"] = bool.Parse(dr["Habilitado"].ToString());
			}

			dtable.Columns.Remove("ejecutar_proc_siempre");
			dtable.Columns.Remove("Habilitado");
			// After the removals the table ends in servidor, ejecutar_proc_siempre_, Habilitado_.
			// The first SetOrdinal gives ejecutar_proc_siempre_, servidor, Habilitado_, and the
			// second gives ejecutar_proc_siempre_, Habilitado_, servidor.
			dtable.Columns["ejecutar_proc_siempre_"].SetOrdinal(dtable.Columns.Count - 3);
			dtable.Columns["Habilitado_"].SetOrdinal(dtable.Columns.Count - 2);

			dtable.Columns["ejecutar_proc_siempre_"].ColumnName = "Ejecutar Proc. Siempre";
			// The rename to Habilitado works only because the text column of that name was already
			// removed.
			dtable.Columns["Habilitado_"].ColumnName = "Habilitado";
			dtable.Columns["servidor"].ColumnName = "Servidor Ejecución";


			return dtable;
		}

		/// <summary>
		/// Lists only enabled programs. The INNER JOINs also leave out any program without a
		/// matching periodicidad or conexiones row.
		/// </summary>
		public DataTable getAllProgramasActivosView()
		{
			string periocidad = "periodicidad";
			string id_periocidad = "id_periodicidad";
			string id_periocidad_programa = "id_periodicidad";
			string query = "SELECT p.id_programa AS Id, p.nombre AS Nombre, pe.nombre AS Periocidad, c.nombre AS `Conexión` FROM programas AS p INNER JOIN " + periocidad + " AS pe ON p." + id_periocidad + " = pe." + id_periocidad_programa + " INNER JOIN conexiones AS c ON p.id_conexion = c.id_conexion WHERE p.habilitado = 1 GROUP BY p.id_programa";
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			return ConexionDB.ExecuteDataTable(Query);
		}

		/// <summary>
		/// Counts schemas, tables, fields, volcados and programs per connection. Each count comes
		/// from a subquery grouped by id_conexion, and a connection with no matching rows gets NULL
		/// rather than 0.
		/// </summary>
		public DataTable getAllConexionesCuentaView()
		{
			string query = "SELECT\n" +
				"c.id_conexion AS Id,\n" +
				"c.nombre AS Nombre,\n" +
				"e.cuenta AS Esquemas,\n" +
				"t.cuenta AS Tablas,\n" +
				"ca.cuenta AS Campos,\n" +
				"v.cuenta AS Volcados,\n" +
				"p.cuenta AS Programas\n" +
				"FROM\n" +
				"conexiones AS c\n" +
				"LEFT JOIN (SELECT e.id_conexion, COUNT(*) AS cuenta\n" +
						"\t\t\t\t\t\tFROM esquemas AS e\n" +
						"\t\t\t\t\t\tGROUP BY e.id_conexion) AS e ON e.id_conexion = c.id_conexion\n" +
				"LEFT JOIN (SELECT p.id_conexion, COUNT(*) AS cuenta\n" +
						"\t\t\t\t\t\tFROM programas AS p\n" +
						"\t\t\t\t\t\tGROUP BY p.id_conexion) AS p ON p.id_conexion = c.id_conexion\n" +
				"LEFT JOIN (SELECT e.id_conexion, COUNT(*) AS cuenta\n" +
						"\t\t\t\t\t\tFROM tablas AS t\n" +
						"\t\t\t\t\t\tINNER JOIN esquemas AS e ON e.id_esquema = t.id_esquema\n" +
						"\t\t\t\t\t\tGROUP BY e.id_conexion) AS t ON t.id_conexion = c.id_conexion\n" +
				"LEFT JOIN (SELECT e.id_conexion, COUNT(*) AS cuenta\n" +
						"\t\t\t\t\t\tFROM campos AS c\n" +
						"\t\t\t\t\t\tINNER JOIN tablas AS t ON t.id_tabla = c.id_tabla\n" +
						"\t\t\t\t\t\tINNER JOIN esquemas AS e ON e.id_esquema = t.id_esquema\n" +
						"\t\t\t\t\t\tGROUP BY e.id_conexion) AS ca ON t.id_conexion = ca.id_conexion\n" +
				"LEFT JOIN (SELECT e.id_conexion, COUNT(*) AS cuenta\n" +
						"\t\t\t\t\t\tFROM volcados AS v\n" +
						"\t\t\t\t\t\tINNER JOIN tablas AS t ON t.id_tabla = v.id_tabla\n" +
						"\t\t\t\t\t\tINNER JOIN esquemas AS e ON e.id_esquema = t.id_esquema\n" +
						"\t\t\t\t\t\tGROUP BY e.id_conexion) AS v ON t.id_conexion = v.id_conexion\n" +
				"ORDER BY\n" +
				"c.id_conexion";
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			return ConexionDB.ExecuteDataTable(Query);
		}

		/// <summary>
		/// Reads a whole table, or with both key and value given, only the rows whose key equals
		/// value, sorted by key. The table and key names go into the SQL text as given, while value
		/// is bound as a parameter with no DbType set.
		/// </summary>
		public DataTable getTableBy(string table, string key, Object value)
		{
			string query = "SELECT * FROM " + table;
			bool has_filtro = key != null && value != null;
			if (has_filtro)
			{
				query += " WHERE " + key + " = @value ORDER BY " + key;
			}
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = query;
			if (has_filtro)
			{
				DbParameter param = Query.CreateParameter();
				param.ParameterName = "@value";
				param.Value = value;
				Query.Parameters.Add(param);
			}
			return ConexionDB.ExecuteDataTable(Query);
		}

		/// <summary>
		/// Maps each campo_tipo name to its id as a boxed ulong. Hashtable.Add throws on a repeated
		/// name, so duplicate names in campos_tipos make this method fail.
		/// </summary>
		public Hashtable getAllCamposTipos()
		{
			Hashtable camposTipos = new Hashtable();
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "SELECT * FROM campos_tipos";
			DataTable dtable = ConexionDB.ExecuteDataTable(Query);
			foreach (DataRow dr in dtable.Rows)
			{
				// ulong.Parse of the id's text accepts any integer column type but throws on a
				// negative or non-numeric value.
				camposTipos.Add(dr["campo_tipo"].ToString(), ulong.Parse(dr["id_campo_tipo"].ToString()));
			}
			return camposTipos;
		}

		/// <summary>
		/// Returns the id of the schema for this connection and name, whether inserted now or
		/// already there, or 0 after logging a failure.
		/// </summary>
		public ulong addEsquema(int id_conexion, string esquema)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			// On a duplicate key, LAST_INSERT_ID(id_esquema) stores the existing row's id, so the
			// trailing SELECT returns it just as it would a new id.
			Query.CommandText = "INSERT INTO esquemas (id_conexion, nombre) VALUES(@id_conexion, @esquema) ON DUPLICATE KEY UPDATE id_esquema=LAST_INSERT_ID(id_esquema); SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";

			DbParameter dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.String;
			dbParameter.ParameterName = "@esquema";
			dbParameter.Value = esquema;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt32;
			dbParameter.ParameterName = "@id_conexion";
			dbParameter.Value = id_conexion;
			Query.Parameters.Add(dbParameter);

			try
			{
				// The (ulong) is an unbox, so it needs the scalar to be exactly a ulong; the CAST
				// ... AS UNSIGNED in the SQL is there for that. Any other type throws, is logged
				// and gives 0.
				return (ulong)ConexionDB.ExecuteScalar(Query);
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return 0;
			}
		}

		public ulong addTabla(ulong id_esquema, string tabla)
		{
			// Delegates with empty SQL text and not a view. On a duplicate, the full overload
			// overwrites a stored esquema_sql with "".
			return addTabla(id_esquema, tabla, "", false);
		}

		/// <summary>Inserta (o actualiza) una tabla/vista con su SQL del origen.</summary>
		public ulong addTabla(ulong id_esquema, string tabla, string esquemaSql, bool esVista)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			// The VALUES() assignments make a repeated table refresh its stored SQL and view flag,
			// while LAST_INSERT_ID(id_tabla) makes the SELECT return the existing id.
			Query.CommandText = "INSERT INTO tablas (id_esquema, nombre, esquema_sql, es_vista) " +
				"VALUES(@id_esquema, @tabla, @esq, @vista) " +
				"ON DUPLICATE KEY UPDATE id_tabla=LAST_INSERT_ID(id_tabla), " +
				"esquema_sql=VALUES(esquema_sql), es_vista=VALUES(es_vista);" +
				"SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";

			DbParameter dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.String;
			dbParameter.ParameterName = "@tabla";
			dbParameter.Value = tabla;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt64;
			dbParameter.ParameterName = "@id_esquema";
			dbParameter.Value = id_esquema;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.String;
			dbParameter.ParameterName = "@esq";
			dbParameter.Value = esquemaSql ?? "";
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.Int32;
			dbParameter.ParameterName = "@vista";
			dbParameter.Value = esVista ? 1 : 0;
			Query.Parameters.Add(dbParameter);

			try
			{
				return (ulong)ConexionDB.ExecuteScalar(Query);
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return 0;
			}
		}

		/// <summary>
		/// Inserta en bloque las tablas/vistas de un esquema (solo nombre, sin
		/// SQL). Compatibilidad con llamadas antiguas.
		/// </summary>
		public bool addTablasBulk(ulong id_esquema, List<string> tablas)
		{
			// An empty or null list counts as success with no database call; names are wrapped as
			// non-view entries with empty SQL.
			if (tablas == null || tablas.Count == 0) return true;
			var lista = new List<TablaBulk>(tablas.Count);
			foreach (string t in tablas) lista.Add(new TablaBulk { Nombre = t, EsquemaSql = "", EsVista = false });
			return addTablasBulk(id_esquema, lista);
		}

		/// <summary>
		/// Inserta en bloque las tablas/vistas de un esquema, guardando además
		/// su SQL del origen y si es vista.
		/// </summary>
		public bool addTablasBulk(ulong id_esquema, List<TablaBulk> tablas)
		{
			// Inserts in batches of at most 500 rows per command. For 1203 entries the batches are
			// 0–499, 500–999 and 1000–1202. It stops at the first failing batch and returns false;
			// batches already run are not undone here.
			if (tablas == null || tablas.Count == 0) return true;
			for (int i = 0; i < tablas.Count; i += 500)
			{
				int fin = Math.Min(i + 500, tablas.Count);
				DbCommand Query = ConexionDB.CreateCommand();
				System.Text.StringBuilder query = new System.Text.StringBuilder("INSERT INTO tablas (id_esquema, nombre, esquema_sql, es_vista) VALUES ");
				for (int j = i; j < fin; j++)
				{
					if (j > i) query.Append(",");
					// Parameter suffixes use the global index j, so names stay unique within a
					// batch; the second batch uses @t500 onward.
					query.Append("(@e,@t").Append(j).Append(",@s").Append(j).Append(",@v").Append(j).Append(")");
					ConexionDB.addParameter("@t" + j, tablas[j].Nombre, DbType.String, ref Query);
					ConexionDB.addParameter("@s" + j, tablas[j].EsquemaSql ?? "", DbType.String, ref Query);
					ConexionDB.addParameter("@v" + j, tablas[j].EsVista ? 1 : 0, DbType.Int32, ref Query);
				}
				// A table already present keeps its id but gets its SQL and view flag replaced. No
				// id is returned, unlike addTabla.
				query.Append(" ON DUPLICATE KEY UPDATE esquema_sql=VALUES(esquema_sql), es_vista=VALUES(es_vista);");
				Query.CommandText = query.ToString();
				// @e is added once per command and shared by every VALUES tuple in the batch.
				ConexionDB.addParameter("@e", id_esquema, DbType.UInt64, ref Query);
				try
				{
					ConexionDB.ExecuteNonQuery(Query, false);
				}
				catch (Exception ex)
				{
					DatosTrace.Error(ex.Message, ex);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Inserts a field or finds the existing one, returning its id as in addEsquema, or 0 after
		/// logging a failure.
		/// </summary>
		public ulong addCampo(ulong id_tabla, string nombre, ulong id_tipo, bool is_key, int longitud_t, int longitud_n)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			string is_pk_col = "is_pk";
			string longitud = "longitud";
			string decimales = "decimales";
			Query.CommandText = "INSERT INTO campos (id_tabla, nombre, id_campo_tipo, " + is_pk_col + ", " + longitud + ", " + decimales + ") VALUES(@id_tabla, @nombre, @id_campo_tipo, @is_key, @longitud_t, @longitud_n) ON DUPLICATE KEY UPDATE id_campo=LAST_INSERT_ID(id_campo);SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";

			DbParameter dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.String;
			dbParameter.ParameterName = "@nombre";
			dbParameter.Value = nombre;
			Query.Parameters.Add(dbParameter);


			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt64;
			dbParameter.ParameterName = "@id_tabla";
			dbParameter.Value = id_tabla;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt64;
			dbParameter.ParameterName = "@id_campo_tipo";
			dbParameter.Value = id_tipo;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.Boolean;
			dbParameter.ParameterName = "@is_key";
			dbParameter.Value = is_key;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt32;
			dbParameter.ParameterName = "@longitud_t";
			// For key fields the text length is capped at 255, so 1000 becomes 255; non-key fields
			// keep longitud_t as given.
			dbParameter.Value = (is_key && longitud_t > 255) ? 255 : longitud_t;
			Query.Parameters.Add(dbParameter);

			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt32;
			dbParameter.ParameterName = "@longitud_n";
			dbParameter.Value = longitud_n;
			Query.Parameters.Add(dbParameter);

			try
			{
				return (ulong)ConexionDB.ExecuteScalar(Query);
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return 0;
			}
		}

		/// <summary>
		/// Looks up a field id by table and name. It returns 0 when no row matches, when the value
		/// is NULL and when the query fails, so 0 cannot tell these apart.
		/// </summary>
		public ulong getCampoId(ulong id_tabla, string nombre)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "SELECT id_campo FROM campos WHERE id_tabla = @id_tabla AND nombre = @nombre LIMIT 1";
			ConexionDB.addParameter("@id_tabla", id_tabla, DbType.UInt64, ref Query);
			ConexionDB.addParameter("@nombre", nombre, DbType.String, ref Query);
			try
			{
				object result = ConexionDB.ExecuteScalar(Query);
				if (result == null || result == DBNull.Value) return 0;
				return Convert.ToUInt64(result);
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return 0;
			}
		}

		/// <summary>
		/// Actualiza los campos de ejecución previa de un servidor (host y puerto).
		/// </summary>
		public bool updateServidorPre(int id_servidor, string ip_pre, int? puerto_pre)
		{
			// A blank or whitespace ip_pre is stored as NULL and any other value is trimmed; a
			// null puerto_pre is stored as NULL. It returns true whenever the command does not
			// throw.
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "UPDATE servidores SET ip_pre = @ip_pre, puerto_pre = @puerto_pre WHERE id_servidor = @id_servidor";
			ConexionDB.addParameter("@ip_pre", string.IsNullOrWhiteSpace(ip_pre) ? (object)DBNull.Value : ip_pre.Trim(), DbType.String, ref Query);
			ConexionDB.addParameter("@puerto_pre", puerto_pre.HasValue ? (object)puerto_pre.Value : DBNull.Value, DbType.Int32, ref Query);
			ConexionDB.addParameter("@id_servidor", id_servidor, DbType.Int32, ref Query);
			try
			{
				ConexionDB.ExecuteNonQuery(Query, false);
				return true;
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return false;
			}
		}

		/// <summary>
		/// Plain INSERT with no duplicate handling, so any insert error ends in the catch and
		/// returns 0 instead of an existing id.
		/// </summary>
		public ulong addCampoTipo(string campo_tipo)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			Query.CommandText = "INSERT INTO campos_tipos (campo_tipo) VALUES(@campo_tipo); SELECT CAST(LAST_INSERT_ID() AS UNSIGNED);";

			DbParameter dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.String;
			dbParameter.ParameterName = "@campo_tipo";
			dbParameter.Value = campo_tipo;
			Query.Parameters.Add(dbParameter);

			try
			{
				return (ulong)ConexionDB.ExecuteScalar(Query);
			}
			catch (Exception ex)
			{
				DatosTrace.Error(ex.Message, ex);
				return 0;
			}
		}

		/// <summary>
		/// True when the connection has at least one schema. All matching ids are read into a
		/// DataTable just to count its rows.
		/// </summary>
		public bool hasEsquemas(int id_conexion)
		{
			DbCommand Query = ConexionDB.CreateCommand();
			string query = "SELECT\n" +
				"	e.id_esquema\n" +
				"FROM\n" +
				"	esquemas AS e\n" +
				"WHERE\n" +
				"	e.id_conexion = @id_conexion";
			Query.CommandText = query;

			DbParameter dbParameter;
			dbParameter = Query.CreateParameter();
			dbParameter.DbType = DbType.UInt64;
			dbParameter.ParameterName = "@id_conexion";
			dbParameter.Value = id_conexion;
			Query.Parameters.Add(dbParameter);

			DataTable dtable = ConexionDB.ExecuteDataTable(Query);

			return dtable.Rows.Count > 0;
		}
	}
}
