/*
 * Holds one row of a suspected duplicate-entry result. It has a date already formatted as text,
 * the two account codes, the partner, an amount, a duplicate count and the related document
 * numbers as one string.
 */
namespace NortaLio.Models
{
    /// <summary>
    /// Dupla bevételezés/kiadás gyanú: egy sora a SP_DuplaBevetKiad_Gyanu eredménycsoportjainak.
    /// </summary>
    public class DuplicateEntryRow
    {
        public string  TeljdatumFormatted { get; set; } = string.Empty;
        public string  Tszamla            { get; set; } = string.Empty;
        public string  Kszamla            { get; set; } = string.Empty;
        public string  PartnerNev         { get; set; } = string.Empty;
        public string  PartnerKod         { get; set; } = string.Empty;
        public decimal Osszeg             { get; set; }
        public int     DupCount           { get; set; }
        public string  Bizonylatok        { get; set; } = string.Empty;

        /// <summary>
        /// N0 rounds to whole units and adds the current culture's group separator, so under en-US
        /// 1234567.6 shows as "1,234,568".
        /// </summary>
        public string OsszegFormatted => Osszeg.ToString("N0");
    }
}
