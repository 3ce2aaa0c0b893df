namespace NortaLio.Models
{
    /// <summary>
    /// Egy importált tábla egy oszlopának metaadatai.
    /// </summary>
    public class ImportedColumnInfo
    {
        /// <summary>
        /// Column position within the imported table.
        /// </summary>
        public int    Sorszam        { get; set; }
        public string ExcelOszlopNev { get; set; } = string.Empty;
        public string DbOszlopNev    { get; set; } = string.Empty;
        public string Adattipus      { get; set; } = string.Empty;
        public bool   IsPk           { get; set; }

        /// <summary>PK jelölő a listában</summary>
        public string PkJel => IsPk ? "🔑" : string.Empty;
    }
}
