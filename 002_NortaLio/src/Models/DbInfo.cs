/*
 * Carries one company's basic data from a database as plain settable properties. Text fields start
 * empty, and the three timestamps stay null when absent. The year and the version are also kept as
 * text.
 */
namespace NortaLio.Models
{
    /// <summary>
    /// Az sp_DbInfo eljárás eredményét reprezentálja - cég alapadatok
    /// </summary>
    public class DbInfo
    {
        public string Cegnev { get; set; } = string.Empty;
        public string Megjegyzes { get; set; } = string.Empty;
        public string Adoszam { get; set; } = string.Empty;
        public string Cegjegyzekszam { get; set; } = string.Empty;
        public string Szekhely { get; set; } = string.Empty;
        public string Kapcsolattarto { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Telefonszam { get; set; } = string.Empty;
        public string CegEv { get; set; } = string.Empty;
        /// <summary>
        /// Null means the timestamp was not provided, not that it is a default date.
        /// </summary>
        public DateTime? Letrehozas { get; set; }
        public DateTime? Modositas { get; set; }
        public DateTime? UtolsoMegnyitas { get; set; }
        public string Verzio { get; set; } = string.Empty;
    }
}
