using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Egy importált adathalmaz (tábla) metaadatai.
    /// Kombinált objektum az ExporterImportResults és information_schema.tables alapján.
    /// </summary>
    public class ImportedFileInfo
    {
        public int    Id           { get; set; }
        /// <summary>
        /// Leiras overrides this name in DisplayName when it has any non-whitespace text.
        /// </summary>
        public string FajlNev      { get; set; } = string.Empty; // Eredeti fájlnév/tábla név
        public string TablaNev     { get; set; } = string.Empty; // DuckDB tábla név
        /// <summary>
        /// Null when the table has no primary key.
        /// </summary>
        public string? PkOszlop    { get; set; }                 // PK oszlop neve, ha van
        /// <summary>
        /// An int count, so tables larger than int.MaxValue rows do not fit.
        /// </summary>
        public int    SorokSzama   { get; set; }
        public DateTime Letrehozas { get; set; }
        public string Leiras       { get; set; } = string.Empty; // Felhasználó adta leírás

        /// <summary>Megjelenített név a listában</summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Leiras) ? FajlNev : Leiras;
    }
}
