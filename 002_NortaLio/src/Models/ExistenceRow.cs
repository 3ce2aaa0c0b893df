/*
 * Carries one booked record's fields as settable properties, and two read-only properties format
 * Osszeg and AfaAlap as N0 under the current culture, so 1500.4 shows as "1,500" under en-US.
 */
namespace NortaLio.Models
{
    public class ExistenceRow
    {
        public string Bizszam { get; set; } = string.Empty;
        public string Puazo { get; set; } = string.Empty;
        public string PartnerNev { get; set; } = string.Empty;
        public string PartnerAdoszam { get; set; } = string.Empty;
        public string Datum { get; set; } = string.Empty;
        public string TeljDatum { get; set; } = string.Empty;
        public decimal Osszeg { get; set; }
        public decimal AfaAlap { get; set; }
        public string Devnem { get; set; } = string.Empty;
        public string NaploNev { get; set; } = string.Empty;
        public string OsszegFormatted => Osszeg.ToString("N0");
        public string AfaAlapFormatted => AfaAlap.ToString("N0");
    }
}
