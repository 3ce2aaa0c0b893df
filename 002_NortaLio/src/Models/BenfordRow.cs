/*
 * Holds one leading-digit row of a Benford comparison and derives, from its stored values, the
 * percentage-point gap between actual and expected shares, a suspicion flag and display text.
 */
using System;

namespace NortaLio.Models
{
    public class BenfordRow
    {
        public int    Digit      { get; set; }
        public double ExpectedPct { get; set; }
        public int    ActualCount { get; set; }
        /// <summary>
        /// For example, ActualPct 25.0 against ExpectedPct 30.1 gives a Deviation of -5.1, which is
        /// flagged because its absolute value reaches 5.
        /// </summary>
        public double ActualPct  { get; set; }

        /// <summary>Eltérés százalékpontban: Actual - Expected</summary>
        public double Deviation => ActualPct - ExpectedPct;

        /// <summary>Legalább 5 százalékpontos eltérés esetén gyanús</summary>
        public bool IsSuspicious => Math.Abs(Deviation) >= 5.0;

        /// <summary>Státusz ikon/szöveg</summary>
        public string Status => IsSuspicious ? "⚠️ Gyanús" : "✅ OK";

        /// <summary>Formázott eltérés megjelenítéshez</summary>
        public string DeviationFormatted => Deviation >= 0
            ? $"+{Deviation:F2}%"
            : $"{Deviation:F2}%";
    }
}
