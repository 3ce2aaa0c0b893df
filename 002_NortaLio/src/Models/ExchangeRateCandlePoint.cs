using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Napi (zajos) és havi konszolidált candlestick chart adatpont.
    /// </summary>
    public class ExchangeRateCandlePoint
    {
        /// <summary>Napi: kalendáris nap (UTC). Havi: hónap 1-je UTC.</summary>
        public DateTime PeriodStart { get; set; }

        /// <summary>X tengely felirat (napi: MnbRateDate, havi: PeriodStart yyyy-MM).</summary>
        public string PeriodLabel { get; set; } = "";

        /// <summary>
        /// Prices are in forint per unit of foreign currency, matching the rates compared in
        /// FxAnalysisRow.
        /// </summary>
        public double Open  { get; set; }
        public double High  { get; set; }
        public double Low   { get; set; }
        public double Close { get; set; }

        /// <summary>Hány MNB mintapont tartozik ehhez az adatponthoz.</summary>
        public int DataPointCount { get; set; }
    }
}
