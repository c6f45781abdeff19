using System;
using System.Collections.Generic;
using System.Linq;

namespace ImportadorBD.Logica
{
    /// <summary>Índice/clave de una tabla (PRIMARY, UNIQUE o INDEX no único), en bloque.</summary>
    public class ClaveTabla
    {
        public string Nombre;                // nombre del índice (en el origen)
        public bool EsPrimary;
        public bool EsUnica;                  // true para PRIMARY o UNIQUE (no duplicados); false para INDEX normal
        public List<string> Columnas = new List<string>();   // ordenadas por Seq_in_index

        /// <summary>Igualdad por contenido: mismo tipo +la misma lista ordenada de columnas (nombre de índice NO
        /// cuenta, porque en el destino puede llamarse distinto). Es la llave del diccionario de claves.</summary>
        public string Firma()
        {
            // Null column names become "" and are trimmed and lower-cased, so " Id" and "id"
            // compare as equal. The column order is kept, so (a,b) and (b,a) produce different
            // signatures.
            var cols = string.Join("|", Columnas.Select(c => (c ?? "").Trim().ToLowerInvariant()));
            // PRIMARY and UNIQUE both get the "U:" prefix, so a primary key and a unique index on
            // the same columns share one signature.
            return (EsUnica ? "U:" : "N:") + cols;
        }

        /// <summary>Tipo legible para la comparación.</summary>
        public string Tipo() { return EsPrimary ? "PRIMARY" : (EsUnica ? "UNIQUE" : "INDEX"); }
        /// <summary>
        /// Display text only. It keeps the original case and spacing, unlike Firma.
        /// </summary>
        public string ColumnasTexto() { return string.Join(", ", Columnas); }
    }

    /// <summary>Fila del informe «Comparar claves» (reutiliza el comparador genérico del grid).</summary>
    public class ComparacionClave
    {
        /// <summary>
        /// Visible fields of one comparison row. The hidden fields below carry what is needed to
        /// act on the target.
        /// </summary>
        public string Estado { get; set; }        // Igual / Distinto / Solo origen / Solo destino
        public string Tipo { get; set; }          // PRIMARY / UNIQUE / INDEX
        public string Columnas { get; set; }
        public string Origen { get; set; }        // descripción en el origen (o "")
        public string Destino { get; set; }       // descripción en el destino (o "")

        // Campos NO mostrados (se guardan como columnas ocultas del Excel) y los que pre-selecciona Corregir en destino al cargar.
        [System.ComponentModel.Browsable(false)] public string Accion { get; set; }            // "Añadir" / "Quitar"
        [System.ComponentModel.Browsable(false)] public string EsquemaDestino { get; set; }
        [System.ComponentModel.Browsable(false)] public string TablaDestino { get; set; }
        [System.ComponentModel.Browsable(false)] public List<string> ColumnasDestino { get; set; }
        [System.ComponentModel.Browsable(false)] public bool EsPrimary { get; set; }
        [System.ComponentModel.Browsable(false)] public bool EsUnica { get; set; }
        [System.ComponentModel.Browsable(false)] public string IndexDestino { get; set; }
        [System.ComponentModel.Browsable(false)] public string NombreSugerido { get; set; }
    }
}
