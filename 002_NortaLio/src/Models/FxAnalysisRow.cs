using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Deviza elemzés: egy sor (könyvelt vs MNB árfolyam összehasonlítás).
    /// </summary>
    public class FxAnalysisRow
    {
        public string    Bizszam       { get; set; } = string.Empty;
        public DateTime? BizDatum      { get; set; }
        public string    Szoveg        { get; set; } = string.Empty;
        public string    Devnem        { get; set; } = string.Empty;
        public decimal   DevOsszeg     { get; set; }
        public decimal   Osszeg        { get; set; }
        public string    PartnerNev    { get; set; } = string.Empty;
        public string    TartozikSzamla  { get; set; } = string.Empty;
        public string    KovetelSzamla   { get; set; } = string.Empty;
        /// <summary>
        /// Both rates are nullable; without an MNB rate the row's Status falls back to "Nincs
        /// árfolyam".
        /// </summary>
        public double?   KonyveltArfolyam { get; set; }  // Forint / FX egység
        public double?   MnbArfolyam      { get; set; }  // Forint / FX egység (MNB)
        public DateTime? MnbRateDate    { get; set; }  // Az MNB árfolyam tényleges dátuma
        /// <summary>Korábbi pozitív napi MNB árfolyamot használtunk (nem az üzleti nap).</summary>
        public bool IsApproxRate =>
            MnbRateDate.HasValue && BizDatum.HasValue && MnbRateDate.Value.Date != BizDatum.Value.Date;
        /// <summary>
        /// Worked example: with a booked rate of 400 and an MNB rate of 404, (404 - 400) / 400 *
        /// 100 gives 1.00, shown as "+1.00%".
        /// </summary>
        public double?   ElteresPct     { get; set; }  // (Mnb - Konyvelt) / Konyvelt * 100
        /// <summary>
        /// Set from outside; this class holds no threshold of its own.
        /// </summary>
        public bool      IsDeviant      { get; set; }

        /// <summary>
        /// Only the presence of the MNB rate counts here; KonyveltArfolyam may still be null.
        /// </summary>
        public bool HasMnbRate => MnbArfolyam.HasValue;

        /// <summary>Megjelenítési segéd: üzleti nap formázva</summary>
        public string BizDatumFormatted => BizDatum.HasValue ? BizDatum.Value.ToString("yyyy.MM.dd") : string.Empty;

        /// <summary>Eltérés formázott string (pl. "+1.23%" vagy "–")</summary>
        public string ElteresPctFormatted =>
            ElteresPct.HasValue ? $"{ElteresPct.Value:+0.00;-0.00}%" : "–";

        /// <summary>MNB árfolyam formázva; közelítő értéknél " *" toldalék</summary>
        public string MnbArfolyamFormatted =>
            !MnbArfolyam.HasValue ? "–" :
            IsApproxRate ? $"{MnbArfolyam.Value:N4} *" : $"{MnbArfolyam.Value:N4}";

        /// <summary>Az MNB árfolyam tényleges napja — formázva</summary>
        public string MnbRateDateFormatted =>
            !MnbRateDate.HasValue ? "–" : MnbRateDate.Value.ToString("yyyy.MM.dd");

        /// <summary>Könyvelt árfolyam formázva</summary>
        public string KonyveltArfolyamFormatted =>
            !KonyveltArfolyam.HasValue ? "–" : $"{KonyveltArfolyam.Value:N4}";

        /// <summary>Összeg formázva</summary>
        public string OsszegFormatted => Osszeg.ToString("N0");

        /// <summary>Devízanem összeg formázva</summary>
        public string DevOsszegFormatted => DevOsszeg.ToString("N2");

        /// <summary>Státusz szöveg az UI-ban</summary>
        public string Status
        {
            // The checks run in priority order: a missing rate first, then deviation, then an
            // approximate date. A deviant row with an approximate date therefore shows "Eltérés".
            get
            {
                if (!HasMnbRate) return "❓ Nincs árfolyam";
                if (IsDeviant)   return "⚠️ Eltérés";
                if (IsApproxRate) return "📅 Közelítő";
                return "✅ OK";
            }
        }
    }
}
