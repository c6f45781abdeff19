/*
 * Holds the statistics and structure gathered for one table: row and column counts, column counts
 * by type, key, date, identity and now-default columns, foreign keys in both directions, trigger
 * presence, and an error text when gathering failed.
 */
using System.Collections.Generic;

namespace ImportadorBD.Logica
{
    public class MetadatosTabla
    {
        public long NFilas;
        public int NCampos;
        public Dictionary<string, int> CamposPorTipo = new Dictionary<string, int>();
        public List<string> Pks = new List<string>();
        public List<string> Uniques = new List<string>();
        public List<string> CamposFecha = new List<string>();
        public List<string> CamposIdentity = new List<string>();
        public List<string> CamposNow = new List<string>();          // columnas con DEFAULT GETDATE()/NOW()
        public List<FkRef> FksSalientes = new List<FkRef>();
        public List<FkRef> FksEntrantes = new List<FkRef>();
        public bool TieneTrigger;
        public bool Calculado;
        public string Error;                                          // si la tabla no existe o falla

        /// <summary>
        /// Joins each entry as count×type, separated by ", ". For {int:3, varchar:2} it gives
        /// "3×int, 2×varchar" in dictionary enumeration order, and an empty string when there are
        /// no entries.
        /// </summary>
        public string CamposPorTipoTexto()
        {
            var items = new List<string>();
            foreach (var kv in CamposPorTipo)
                items.Add(kv.Value + "×" + kv.Key);
            return string.Join(", ", items);
        }
    }
}
