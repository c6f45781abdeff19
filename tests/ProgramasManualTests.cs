/*
 * Runs programs manually through EjecutarProgramasManual_DoWork and the verification program,
 * reusing the import helpers from ImportacionesTests. Programa creates a daily program on the
 * single registered server, holding one dump. Argumentos builds the DoWork argument as a list of
 * program and connection pairs followed by false. Results are read from the destination tables,
 * the catalogue's execution and verification logs, and the progress views.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ImportadorBD.Logica;
using Xunit;
using Fachada = ImportadorBD.Logica.ConexionServidor;
using static ImportadorBD.Tests.ImportacionesTests;

namespace ImportadorBD.Tests
{
    /// <summary>Ejecución manual de programas (EjecutarProgramasManual_DoWork) y programa de verificación.</summary>
    public class ProgramasManualTests
    {
        /// <summary>Programa diario de esta máquina con el volcado dado; devuelve su id.</summary>
        static int Programa(Fachada f, int idCx, int idVol, bool verificacion = false, string procedimiento = null)
        {
            // Assumes the catalogue holds exactly one server row.
            int idSrv = Convert.ToInt32(Entorno.Valor("SELECT id_servidor FROM importador.servidores"));
            Assert.True(f.addPrograma("i6 prog", new DateTime(2024, 1, 1, 3, 0, 0), true, idCx, 2, false, idSrv, verificacion, procedimiento));
            // The new program is taken as the highest id, since addPrograma only reports success.
            int idProg = Convert.ToInt32(Entorno.Valor("SELECT MAX(id_programa) FROM importador.programas"));
            Assert.True(f.addProgramaVolcado(idProg, idVol));
            return idProg;
        }

        static List<object> Argumentos(params int[] pares)
            => new List<object> { Enumerable.Range(0, pares.Length / 2).Select(i => new[] { pares[2 * i], pares[2 * i + 1] }).ToList(), false };

        [Fact]
        public void ResumenProcedimientoEnDestinoYProgramaSinConexion()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "prog");
            // The procedure writes to this table, so it must exist before the program runs.
            Entorno.Sql("CREATE DATABASE i6_dest; CREATE TABLE i6_dest.marcas (id_programa int, id_ejecucion int)");
            int idProg = Programa(f, idCx, idVol, procedimiento: "INSERT INTO i6_dest.marcas VALUES (@id_programa, @id_programa_ejecucion)");
            // A second connection on port 1, which cannot be reached.
            int idCaida = Entorno.RegistrarOrigen(f.Conexion, "caida", "PostgreSQL", "PostgreSQL Unicode", "1", "origen").Id.Value;
            long baseline = f.getMaxIdImportacion();

            // The same program is launched twice, once with the working connection and once with
            // the unreachable one, and the summary counts one of each.
            string resumen = (string)Correr(imp.EjecutarProgramasManual_DoWork, Argumentos(idProg, idCx, idProg, idCaida)).Result;

            Assert.StartsWith("1 importación(es) lanzada(s). Programas conectados: 1, sin conexión: 1, con error: 0.", resumen);
            Assert.Contains("Programa " + idProg + ": SIN conexión ODBC al origen", resumen);
            Assert.Equal("4", Filas("SELECT COUNT(*) FROM i6_dest.prog"));
            int idEjec = Convert.ToInt32(Entorno.Valor("SELECT MAX(id_programa_ejecucion) FROM importador.programas_ejecuciones"));
            // The procedure's parameters receive the program id and its latest execution id.
            Assert.Equal(idProg + "," + idEjec, Filas("SELECT * FROM i6_dest.marcas"));
            DataRow p = f.getProgresoEjecucion(new List<int> { idProg }, baseline).Rows.Cast<DataRow>().Single();
            Assert.Equal("i6 prog,Correcto,4,4", string.Join(",", p["Programa"], p["Estado"], p["Devueltos"], p["Procesados"]));
            DataRow e = f.getAllEjecucionesView(10).Rows.Cast<DataRow>().Single();
            // One execution row: one dump, one OK, none failed, and both the Proc and Manual flags
            // set to Sí.
            Assert.Equal("OK,i6 prog,1,1,0,Sí,Sí", string.Join(",", e["Estado"], e["Programa"], e["Volcados"], e["OK"], e["Error"], e["Proc"], e["Manual"]));

            // Un procedimiento que falla a medias no se repite: lo que ya hizo queda una sola vez.
            Entorno.Sql("UPDATE importador.programas SET procedimiento = 'INSERT INTO i6_dest.marcas VALUES (0, 0); INSERT INTO i6_dest.nohay VALUES (1)' WHERE id_programa = " + idProg);
            // The second statement targets a missing table, so the call throws.
            Assert.ThrowsAny<Exception>(() => imp.ImportacionProgramada(idProg));
            // The first insert ran exactly once, so the failing procedure was not retried.
            Assert.Equal("1", Filas("SELECT COUNT(*) FROM i6_dest.marcas WHERE id_programa = 0"));
        }

        [Fact]
        public void CancelarDetieneLaEjecucionManual()
        {
            var (f, imp, idCx) = Preparar();
            int idVol = Volcado(f, imp, idCx, "cancelado");
            int idProg = Programa(f, idCx, idVol);
            // Cancellation is already pending when the work starts, so nothing is copied.
            Assert.True(Correr(imp.EjecutarProgramasManual_DoWork, Argumentos(idProg, idCx), cancelar: true).Cancelled);
            // The single import is left in state 5 and flagged manual, and the execution ends as
            // CON_ERRORES.
            Assert.Equal("5,1", Filas("SELECT id_estado, is_manual FROM importador.importaciones"));
            Assert.Equal("0", Filas("SELECT COUNT(*) FROM i6_dest.cancelado"));
            Assert.Equal("CON_ERRORES", Filas("SELECT estado FROM importador.programas_ejecuciones"));
        }

        [Fact]
        public void VerificacionComparaRegistraElLogYBorraLaTablaDeTrabajo()
        {
            var (f, imp, idCx) = Preparar();
            Importar(imp, Volcado(f, imp, idCx, "real"));
            // Frente al origen, la tabla real tiene una fila de más (9), una cambiada (3) y le falta otra (4).
            Entorno.Sql("INSERT INTO i6_dest.real (id, nombre) VALUES (9, 'sobra'); UPDATE i6_dest.real SET fecha = '2024-03-16 10:00' WHERE id = 3; DELETE FROM i6_dest.real WHERE id = 4");
            Entorno.SqlPg("UPDATE i6_src." + Tabla + " SET nombre = 'Carla O''Neil' WHERE id = 3");
            // The verification dump works in verif_tmp and compares it with the real table on key
            // id.
            int idProg = Programa(f, idCx, Volcado(f, imp, idCx, "verif_tmp", verificar: "real"), verificacion: true);

            Assert.True(imp.VerificacionProgramada(idProg));

            // One delete, one update and one insert, each counted and each registered.
            Assert.Equal("1,1,1,1,1,1,OK", Filas("SELECT num_deletes, num_deletes_registrados, num_updates, num_updates_registrados, num_insert, num_insert_registrados, estado FROM importador.log_verificaciones"));
            string sql = Filas("SELECT resultado_sql FROM importador.log_verificaciones");
            Assert.Contains("DELETE FROM i6_dest.real WHERE id = 9;", sql);
            // Las fechas se leen en formato español (d/M/yyyy) y se escriben año-mes-día.
            // Los cambios llevan los valores del origen, con las comillas escapadas.
            Assert.Contains("UPDATE i6_dest.real SET id = 3, nombre = 'Carla O''Neil', ciudad = 'Lugo', fecha = '2024-3-15 10:00:00', importe = 30.250000000000000000000000000 WHERE id = 3;", sql);
            Assert.Contains("INSERT INTO i6_dest.real (id, nombre, ciudad, fecha, importe) VALUES (4, 'Dani', 'Ourense', '2024-4-20 11:00:00', 1234567.8900000000000000000000);", sql);
            // The work table is dropped after the comparison.
            Assert.Equal("0", Filas("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = 'i6_dest' AND TABLE_NAME = 'verif_tmp'"));

            // Un volcado que falla delante de otro que va bien: el programa falla y lo deja en el log.
            Entorno.Sql("CREATE VIEW i6_dest.verif_malo AS SELECT 1 AS id");
            // verif_malo already exists as a view, which makes this dump fail.
            int idMalo = Volcado(f, imp, idCx, "verif_malo", verificar: "real");
            Assert.True(f.addPrograma("i6 verif2", new DateTime(2024, 1, 1, 3, 0, 0), true, idCx, 2, false, Convert.ToInt32(Entorno.Valor("SELECT id_servidor FROM importador.servidores")), true, null));
            int idProg2 = Convert.ToInt32(Entorno.Valor("SELECT MAX(id_programa) FROM importador.programas"));
            Assert.True(f.addProgramaVolcado(idProg2, idMalo) && f.addProgramaVolcado(idProg2, Volcado(f, imp, idCx, "verif_tmp", verificar: "real")));
            // One failing dump makes the whole program return false even though the dump after it
            // works.
            Assert.False(imp.VerificacionProgramada(idProg2));
            // Exactly one Fallo entry is logged for this program.
            Assert.Equal("1", Filas("SELECT COUNT(*) FROM importador.log_verificaciones WHERE estado = 'Fallo' AND id_programa = " + idProg2));
        }
    }
}
