namespace ImportadorBD.Logica
{
    /// <summary>
    /// Una FK (simple): la columna local apunta a una columna de otra tabla.
    /// </summary>
    public class FkRef
    {
        /// <summary>
        /// Name of the local column that holds the reference; a single column, because composite
        /// keys are not represented here.
        /// </summary>
        public string Columna;
        public string TablaRef;
        public string ColumnaRef;
    }
}
