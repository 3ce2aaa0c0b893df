namespace NortaLio.Models
{
    /// <summary>
    /// A Benford elemző egyetlen adatforrás-opciója.
    /// </summary>
    public class BenfordDataSource
    {
        /// <summary>
        /// Az adatforrás megjelenített neve.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// A mentett lekérdezés azonosítója; null, ha nem mentett lekérdezés az adatforrás.
        /// </summary>
        public long? SavedQueryId { get; set; }

        /// <summary>
        /// Az elemzett érték-oszlop neve (alapértelmezés: 'osszeg').
        /// </summary>
        public string ValueColumnName { get; set; } = "osszeg";

        /// <summary>
        /// The Is* flags below combine this type with SavedQueryId, where null means the whole
        /// source rather than a saved query.
        /// </summary>
        public DataSourceType DataSourceType { get; set; }

        /// <summary>
        /// True: teljes Audit XML adatforrás (nincs mentett lekérdezés).
        /// </summary>
        public bool IsFullAuditXml =>
            SavedQueryId == null && DataSourceType == DataSourceType.AuditXML;

        /// <summary>
        /// True: teljes NAV Header adatforrás (nincs mentett lekérdezés).
        /// </summary>
        public bool IsFullNavHeader =>
            SavedQueryId == null && DataSourceType == DataSourceType.NAVHeader;

        /// <summary>
        /// True: NAV Header típusú adatforrás.
        /// </summary>
        public bool IsNavHeader =>
            DataSourceType == DataSourceType.NAVHeader;
    }
}
