-- Esquema de trabajo importador (catálogo central): tablas, catálogos sembrados y NOMBRE_SEMANA; idempotente.

CREATE TABLE IF NOT EXISTS `servidores` (
  `id_servidor` INT NOT NULL AUTO_INCREMENT,
  `nombre` VARCHAR(100) NOT NULL,
  `ip` VARCHAR(255) NOT NULL,
  `puerto` INT NOT NULL,
  `usuario` VARCHAR(100) NOT NULL,
  `password` VARBINARY(255) NULL,
  `host_name` VARCHAR(128) NOT NULL DEFAULT '',
  `ip_pre` VARCHAR(255) NULL,
  `puerto_pre` INT NULL,
  PRIMARY KEY (`id_servidor`),
  KEY (`host_name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `drivers_tipos` (
  `id_driver_tipo` INT NOT NULL AUTO_INCREMENT,
  `driver_tipo` VARCHAR(50) NOT NULL,
  `quoting_char_open` VARCHAR(5) NULL,
  `quoting_char_close` VARCHAR(5) NULL,
  PRIMARY KEY (`id_driver_tipo`),
  UNIQUE KEY (`driver_tipo`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `parametros` (
  `id_parametro` INT NOT NULL AUTO_INCREMENT,
  `parametro` VARCHAR(50) NOT NULL,
  PRIMARY KEY (`id_parametro`),
  UNIQUE KEY (`parametro`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `estados` (
  `id_estado` INT NOT NULL AUTO_INCREMENT,
  `estado` VARCHAR(50) NOT NULL,
  PRIMARY KEY (`id_estado`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `periodicidad` (
  `id_periodicidad` INT NOT NULL AUTO_INCREMENT,
  `nombre` VARCHAR(50) NOT NULL,
  PRIMARY KEY (`id_periodicidad`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `campos_tipo_mysql` (
  `id_campo_tipo_mysql` INT NOT NULL AUTO_INCREMENT,
  `campo_tipo` VARCHAR(50) NOT NULL,
  `is_longitud_t` TINYINT NULL,
  `decimales` INT NULL,
  PRIMARY KEY (`id_campo_tipo_mysql`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `normalizacion` (
  `id_normalizacion` INT NOT NULL AUTO_INCREMENT,
  `tabla` VARCHAR(64) NOT NULL,
  `campo_pk` VARCHAR(64) NOT NULL,
  `campo_valor` VARCHAR(64) NOT NULL,
  PRIMARY KEY (`id_normalizacion`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `configuracion_app` (
  `clave` VARCHAR(64) NOT NULL,
  `valor` VARCHAR(255) NULL,
  PRIMARY KEY (`clave`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `variables` (
  `id_variable` INT NOT NULL AUTO_INCREMENT,
  `nombre` VARCHAR(64) NOT NULL,
  `valor` TEXT NULL,
  `is_sql` TINYINT NOT NULL DEFAULT 0,
  `is_exectime` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id_variable`),
  UNIQUE KEY (`nombre`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `drivers` (
  `id_driver` INT NOT NULL AUTO_INCREMENT,
  `id_driver_tipo` INT NOT NULL,
  `driver` VARCHAR(255) NOT NULL,
  PRIMARY KEY (`id_driver`),
  FOREIGN KEY (`id_driver_tipo`) REFERENCES `drivers_tipos` (`id_driver_tipo`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `conexiones_tipos_parametros` (
  `id_driver_tipo` INT NOT NULL,
  `id_parametro` INT NOT NULL,
  PRIMARY KEY (`id_driver_tipo`, `id_parametro`),
  FOREIGN KEY (`id_driver_tipo`) REFERENCES `drivers_tipos` (`id_driver_tipo`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_parametro`) REFERENCES `parametros` (`id_parametro`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `campos_tipos` (
  `id_campo_tipo` INT NOT NULL AUTO_INCREMENT,
  `campo_tipo` VARCHAR(100) NOT NULL,
  `id_campo_tipo_mysql` INT NULL,
  PRIMARY KEY (`id_campo_tipo`),
  UNIQUE KEY (`campo_tipo`),
  FOREIGN KEY (`id_campo_tipo_mysql`) REFERENCES `campos_tipo_mysql` (`id_campo_tipo_mysql`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `conexiones` (
  `id_conexion` INT NOT NULL AUTO_INCREMENT,
  `nombre` VARCHAR(100) NOT NULL,
  `id_servidor_destino` INT NOT NULL,
  `id_driver` INT NOT NULL,
  `modelo_bak` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id_conexion`),
  FOREIGN KEY (`id_servidor_destino`) REFERENCES `servidores` (`id_servidor`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_driver`) REFERENCES `drivers` (`id_driver`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `conexiones_parametros_valores` (
  `id_conexion` INT NOT NULL,
  `id_parametro` INT NOT NULL,
  `valor` BLOB NULL,
  PRIMARY KEY (`id_conexion`, `id_parametro`),
  FOREIGN KEY (`id_conexion`) REFERENCES `conexiones` (`id_conexion`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_parametro`) REFERENCES `parametros` (`id_parametro`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `esquemas` (
  `id_esquema` INT NOT NULL AUTO_INCREMENT,
  `id_conexion` INT NOT NULL,
  `nombre` VARCHAR(128) NOT NULL,
  PRIMARY KEY (`id_esquema`),
  UNIQUE KEY (`id_conexion`, `nombre`),
  FOREIGN KEY (`id_conexion`) REFERENCES `conexiones` (`id_conexion`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `tablas` (
  `id_tabla` INT NOT NULL AUTO_INCREMENT,
  `id_esquema` INT NOT NULL,
  `nombre` VARCHAR(128) NOT NULL,
  `esquema_sql` VARCHAR(128) NOT NULL DEFAULT '',
  `es_vista` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id_tabla`),
  UNIQUE KEY (`id_esquema`, `nombre`),
  FOREIGN KEY (`id_esquema`) REFERENCES `esquemas` (`id_esquema`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `campos` (
  `id_campo` INT NOT NULL AUTO_INCREMENT,
  `id_tabla` INT NOT NULL,
  `nombre` VARCHAR(128) NOT NULL,
  `id_campo_tipo` INT NOT NULL,
  `is_pk` TINYINT NOT NULL DEFAULT 0,
  `longitud` INT NULL,
  `decimales` INT NULL,
  `orden_pk` INT NULL,
  `id_normalizacion` INT NULL,
  PRIMARY KEY (`id_campo`),
  UNIQUE KEY (`id_tabla`, `nombre`),
  FOREIGN KEY (`id_tabla`) REFERENCES `tablas` (`id_tabla`) ON DELETE CASCADE,
  FOREIGN KEY (`id_campo_tipo`) REFERENCES `campos_tipos` (`id_campo_tipo`),
  FOREIGN KEY (`id_normalizacion`) REFERENCES `normalizacion` (`id_normalizacion`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `cache_metadatos_tabla` (
  `id_tabla` INT NOT NULL PRIMARY KEY,
  `n_filas` BIGINT NULL, `n_campos` INT NULL,
  `campos_tipo` TEXT NULL, `pks` VARCHAR(1000) NULL, `uniques` VARCHAR(2000) NULL,
  `campos_fecha` TEXT NULL, `campos_identity` VARCHAR(1000) NULL, `campos_now` VARCHAR(1000) NULL,
  `tiene_trigger` TINYINT NULL, `fks_salientes` TEXT NULL, `fks_entrantes` TEXT NULL,
  `fh_actualizado` DATETIME NULL,
  CONSTRAINT `fk_cachemeta_tabla` FOREIGN KEY (`id_tabla`) REFERENCES `tablas` (`id_tabla`) ON DELETE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=latin1;

CREATE TABLE IF NOT EXISTS `volcados` (
  `id_volcado` INT NOT NULL AUTO_INCREMENT,
  `id_tabla` INT NOT NULL,
  `esquema_destino` VARCHAR(64) NULL,
  `tabla_destino` VARCHAR(64) NULL,
  `condicion_origen` TEXT NULL,
  `borrado_previo` TINYINT NOT NULL DEFAULT 0,
  `procedimiento` VARCHAR(255) NULL,
  `ejecutar_proc_siempre` TINYINT NOT NULL DEFAULT 0,
  `orden` INT NULL,
  `incremental_campo` VARCHAR(500) NULL,
  `incremental_tabla` VARCHAR(128) NULL,
  `tabla_verificar` VARCHAR(64) NULL,
  `campo_union` VARCHAR(64) NULL,
  `campo_fecha_delete_origen` VARCHAR(64) NULL,
  `sync_troceado` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id_volcado`),
  KEY (`esquema_destino`, `tabla_destino`),
  FOREIGN KEY (`id_tabla`) REFERENCES `tablas` (`id_tabla`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `volcados_campos` (
  `id_volcado` INT NOT NULL,
  `id_campo` INT NOT NULL,
  `nombre_campo_bd` VARCHAR(64) NULL,
  PRIMARY KEY (`id_volcado`, `id_campo`),
  FOREIGN KEY (`id_volcado`) REFERENCES `volcados` (`id_volcado`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_campo`) REFERENCES `campos` (`id_campo`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `programas` (
  `id_programa` INT NOT NULL AUTO_INCREMENT,
  `nombre` VARCHAR(100) NOT NULL,
  `fh_inicio` DATETIME NULL,
  `fh_fin` DATETIME NULL,
  `habilitado` TINYINT NOT NULL DEFAULT 0,
  `id_conexion` INT NOT NULL,
  `id_periodicidad` INT NOT NULL,
  `intradiario_intervalo_minutos` INT NULL,
  `intradiario_hora_desde` TIME NULL,
  `intradiario_hora_hasta` TIME NULL,
  `procedimiento` TEXT NULL,
  `ejecutar_proc_siempre` TINYINT NOT NULL DEFAULT 0,
  `id_servidor_ejecucion` INT NOT NULL,
  `is_verificacion` TINYINT NOT NULL DEFAULT 0,
  `continuar_si_error` TINYINT NULL DEFAULT 1,
  `forzar_borrado_previo` TINYINT NOT NULL DEFAULT 0,
  PRIMARY KEY (`id_programa`),
  FOREIGN KEY (`id_conexion`) REFERENCES `conexiones` (`id_conexion`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_periodicidad`) REFERENCES `periodicidad` (`id_periodicidad`),
  FOREIGN KEY (`id_servidor_ejecucion`) REFERENCES `servidores` (`id_servidor`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `programas_volcados` (
  `id_programa` INT NOT NULL,
  `id_volcado` INT NOT NULL,
  PRIMARY KEY (`id_programa`, `id_volcado`),
  FOREIGN KEY (`id_programa`) REFERENCES `programas` (`id_programa`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_volcado`) REFERENCES `volcados` (`id_volcado`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `programas_ejecuciones` (
  `id_programa_ejecucion` INT NOT NULL AUTO_INCREMENT,
  `id_programa` INT NULL,
  `host_name` VARCHAR(128) NOT NULL DEFAULT '',
  `fh_inicio` DATETIME NULL,
  `fh_fin` DATETIME NULL,
  `estado` VARCHAR(20) NOT NULL,
  `es_manual` TINYINT NOT NULL DEFAULT 0,
  `n_volcados` INT NULL,
  `n_ok` INT NULL,
  `n_error` INT NULL,
  `procedimiento_ok` TINYINT NULL,
  PRIMARY KEY (`id_programa_ejecucion`),
  FOREIGN KEY (`id_programa`) REFERENCES `programas` (`id_programa`) ON UPDATE CASCADE ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `importaciones` (
  `id_importacion` INT NOT NULL AUTO_INCREMENT,
  `id_volcado` INT NOT NULL,
  `id_programa` INT NULL,
  `id_estado` INT NOT NULL,
  `is_manual` TINYINT NOT NULL DEFAULT 0,
  `fh_inicio` DATETIME NULL,
  `fh_fin` DATETIME NULL,
  `registros_origen` INT NULL,
  `registros_escritos` INT NULL,
  `fase` VARCHAR(255) NULL,
  `mensaje_error` TEXT NULL,
  `id_programa_ejecucion` INT NULL,
  PRIMARY KEY (`id_importacion`),
  FOREIGN KEY (`id_volcado`) REFERENCES `volcados` (`id_volcado`) ON UPDATE CASCADE,
  FOREIGN KEY (`id_programa`) REFERENCES `programas` (`id_programa`) ON UPDATE CASCADE ON DELETE SET NULL,
  FOREIGN KEY (`id_estado`) REFERENCES `estados` (`id_estado`),
  FOREIGN KEY (`id_programa_ejecucion`) REFERENCES `programas_ejecuciones` (`id_programa_ejecucion`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `importaciones_variables_valores` (
  `id_importacion_variable_valor` INT NOT NULL AUTO_INCREMENT,
  `id_importacion` INT NOT NULL,
  `id_variable` INT NULL,
  `valor` TEXT NULL,
  PRIMARY KEY (`id_importacion_variable_valor`),
  FOREIGN KEY (`id_importacion`) REFERENCES `importaciones` (`id_importacion`),
  FOREIGN KEY (`id_variable`) REFERENCES `variables` (`id_variable`) ON DELETE SET NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `log_verificaciones` (
  `id_log_verificacion` INT NOT NULL AUTO_INCREMENT,
  `id_programa` INT NULL,
  `id_volcado` INT NULL,
  `num_deletes` INT NOT NULL DEFAULT 0,
  `num_deletes_registrados` INT NOT NULL DEFAULT 0,
  `num_updates` INT NOT NULL DEFAULT 0,
  `num_updates_registrados` INT NOT NULL DEFAULT 0,
  `num_insert` INT NOT NULL DEFAULT 0,
  `num_insert_registrados` INT NOT NULL DEFAULT 0,
  `estado` VARCHAR(20) NOT NULL,
  `error_msg` TEXT NULL,
  `fh_verificacion` DATETIME NOT NULL,
  `resultado_sql` LONGTEXT NULL,
  PRIMARY KEY (`id_log_verificacion`),
  FOREIGN KEY (`id_programa`) REFERENCES `programas` (`id_programa`) ON UPDATE CASCADE ON DELETE SET NULL,
  FOREIGN KEY (`id_volcado`) REFERENCES `volcados` (`id_volcado`) ON UPDATE CASCADE
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `log_errores_servicio` (
  `id_log_error` INT NOT NULL AUTO_INCREMENT,
  `host_name` VARCHAR(128) NOT NULL,
  `nivel` VARCHAR(10) NOT NULL,
  `mensaje` TEXT NOT NULL,
  `excepcion` MEDIUMTEXT NULL,
  `thread_id` INT NOT NULL,
  `archivo_log` VARCHAR(255) NOT NULL,
  `linea_hash` VARCHAR(128) NOT NULL,
  `fh_evento` DATETIME(3) NOT NULL,
  `fh_subida` DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  `version_app` VARCHAR(32) NULL,
  PRIMARY KEY (`id_log_error`),
  UNIQUE KEY (`host_name`, `linea_hash`),
  KEY (`fh_evento`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `log_purga_estado` (
  `fecha` DATE NOT NULL PRIMARY KEY,
  `host_name` VARCHAR(128) NULL,
  `fh_ejecucion` DATETIME NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `servicios_estado` (
  `host_name` VARCHAR(128) NOT NULL,
  `version` VARCHAR(32) NULL,
  `fh_arranque` DATETIME(3) NULL,
  `fh_ultimo_latido` DATETIME(3) NOT NULL,
  PRIMARY KEY (`host_name`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

INSERT IGNORE INTO `estados` (`id_estado`, `estado`) VALUES
  (1, 'No iniciado'), (2, 'En proceso'), (3, 'Correcto'), (4, 'Error'),
  (5, 'Cancelado'), (6, 'Error (6)'), (7, 'Fallo procedimiento');

INSERT IGNORE INTO `periodicidad` (`id_periodicidad`, `nombre`) VALUES
  (1, 'Intradiaria'), (2, 'Diaria'), (3, 'Semanal'), (4, 'Mensual');

INSERT IGNORE INTO `drivers_tipos` (`driver_tipo`, `quoting_char_open`, `quoting_char_close`) VALUES
  ('SQL Server', '[', ']'), ('PostgreSQL', '"', '"'), ('MySQL', '`', '`'),
  ('Oracle', '"', '"'), ('Excel', '[', ']');

INSERT IGNORE INTO `parametros` (`id_parametro`, `parametro`) VALUES
  (1, 'SERVER'), (2, 'PORT'), (3, 'DATABASE'), (4, 'PWD'), (5, 'UID'), (6, 'SERVERNAME'),
  (7, 'USERNAME'), (8, 'Encrypt'), (9, 'TrustServerCertificate'), (10, 'DBQ'), (11, 'SSLMODE'),
  (12, 'PASSWORD');

INSERT IGNORE INTO `conexiones_tipos_parametros` (`id_driver_tipo`, `id_parametro`)
  SELECT dt.`id_driver_tipo`, p.`id_parametro`
  FROM `drivers_tipos` AS dt INNER JOIN `parametros` AS p
    ON (dt.`driver_tipo` = 'SQL Server' AND p.`parametro` IN ('SERVER', 'DATABASE', 'UID', 'PWD', 'Encrypt', 'TrustServerCertificate'))
    OR (dt.`driver_tipo` = 'PostgreSQL' AND p.`parametro` IN ('SERVER', 'PORT', 'DATABASE', 'UID', 'PWD', 'SSLMODE'))
    OR (dt.`driver_tipo` = 'MySQL' AND p.`parametro` IN ('SERVER', 'PORT', 'DATABASE', 'UID', 'PWD'))
    OR (dt.`driver_tipo` = 'Oracle' AND p.`parametro` IN ('DBQ', 'UID', 'PWD'))
    OR (dt.`driver_tipo` = 'Excel' AND p.`parametro` = 'DBQ');

INSERT IGNORE INTO `configuracion_app` (`clave`, `valor`) VALUES ('conectores_nativos', '0');

INSERT IGNORE INTO `campos_tipo_mysql` (`id_campo_tipo_mysql`, `campo_tipo`, `is_longitud_t`, `decimales`) VALUES
  (1, 'VARCHAR', 1, NULL), (2, 'LONGTEXT', NULL, NULL), (3, 'INT', NULL, NULL), (4, 'BIGINT', NULL, NULL),
  (5, 'SMALLINT', NULL, NULL), (6, 'TINYINT', NULL, NULL), (7, 'DECIMAL(65,30)', NULL, NULL), (8, 'DOUBLE', NULL, NULL),
  (9, 'FLOAT', NULL, NULL), (10, 'DATETIME', NULL, NULL), (11, 'TIME', NULL, NULL), (12, 'CHAR(36)', NULL, NULL),
  (13, 'VARBINARY', 1, NULL), (14, 'LONGBLOB', NULL, NULL);

INSERT IGNORE INTO `campos_tipos` (`campo_tipo`, `id_campo_tipo_mysql`) VALUES
  ('System.String', 1), ('System.Char', 1), ('System.String(long)', 2), ('System.Object', 2),
  ('System.Int32', 3), ('System.UInt16', 3), ('System.Int64', 4), ('System.UInt32', 4), ('System.UInt64', 4),
  ('System.Int16', 5), ('System.Byte', 5), ('System.SByte', 5), ('System.Boolean', 6), ('System.Decimal', 7),
  ('System.Double', 8), ('System.Single', 9), ('System.DateTime', 10), ('System.TimeSpan', 11),
  ('System.Guid', 12), ('System.Byte[]', 13), ('System.Byte[](long)', 14), ('System.DateOnly', 10), ('System.TimeOnly', 11);

CREATE FUNCTION IF NOT EXISTS `NOMBRE_SEMANA`(d VARCHAR(2)) RETURNS VARCHAR(20) DETERMINISTIC NO SQL
RETURN ELT(CAST(d AS UNSIGNED) + 1, 'domingos', 'lunes', 'martes', 'miércoles', 'jueves', 'viernes', 'sábados');

-- Plan de carga analitica en Sage (esquema murano): lo escriben insertarPlanAnalitica,
-- insertarLogAnalitica y la familia generarConsultasAnalitica; lo amplia asegurarEsquemaAnalitica.
-- Va sin comillas invertidas en el nombre: RevisarEsquemaTrabajo solo cuenta las tablas de importador.
CREATE DATABASE IF NOT EXISTS murano;
CREATE TABLE IF NOT EXISTS murano.carga_analitica_sage (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  CodigoEmpresa INT NULL,
  Ejercicio INT NULL,
  AnaCodigoCuenta VARCHAR(15) NULL,
  CodigoProyecto VARCHAR(10) NULL,
  proyecto_contrapartida VARCHAR(10) NULL,
  ImporteAsiento DECIMAL(33,2) NULL,
  importe_analitico_perdido_asiento DECIMAL(33,2) NULL,
  comentario_perdido_asiento VARCHAR(40) NULL,
  importe_analitico_irreparable_asiento DECIMAL(33,2) NULL,
  comentario_irreparable_asiento VARCHAR(40) NULL,
  ImporteContrapartida DECIMAL(33,2) NULL,
  importe_analitico_perdido_contrapartida DECIMAL(33,2) NULL,
  comentario_perdido_contrapartida VARCHAR(40) NULL,
  importe_analitico_irreparable_contrapartida DECIMAL(33,2) NULL,
  comentario_irreparable_contrapartida VARCHAR(40) NULL,
  importe_salida_granel DECIMAL(33,2) NULL,
  comentario_salida_granel VARCHAR(40) NULL,
  importe_contrapartida_salida_granel DECIMAL(33,2) NULL,
  comentario_contrapartida_salida_granel VARCHAR(40) NULL,
  FechaAsiento DATETIME NULL,
  IdDelegacion VARCHAR(10) NULL,
  NumeroPeriodo INT NULL,
  FechaGrabacion DATETIME NULL,
  TipoEntrada VARCHAR(5) NULL,
  StatusAcumulado SMALLINT NULL,
  StatusGenerado SMALLINT NULL,
  FactorCambio DECIMAL(28,10) NULL,
  asiento_perdido BIGINT NULL,
  sq_asiento_perdido TEXT NULL,
  sq_contrapartida_perdido TEXT NULL,
  sq_asiento_averiado TEXT NULL,
  sq_contrapartida_averiado TEXT NULL,
  sq_asiento_salida_granel TEXT NULL,
  sq_contrapartida_salida_granel TEXT NULL,
  fh_insert DATETIME(3) NULL,
  cod_empleado_insert INT NULL,
  id_sage_perdido_asiento VARCHAR(36) NULL,
  id_sage_perdido_contrapartida VARCHAR(36) NULL,
  id_sage_irreparable_asiento VARCHAR(36) NULL,
  id_sage_irreparable_contrapartida VARCHAR(36) NULL,
  id_sage_salida_granel VARCHAR(36) NULL,
  id_sage_salida_granel_contrapartida VARCHAR(36) NULL,
  estado VARCHAR(2) NULL DEFAULT '1',
  tipo VARCHAR(10) NULL,
  KEY ix_carga_analitica_periodo (tipo, Ejercicio, NumeroPeriodo)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
