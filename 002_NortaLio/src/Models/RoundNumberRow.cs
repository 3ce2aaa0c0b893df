/*
 * One row of round-number statistics per divisor, with the observed and expected percentages and a
 * derived status.
 */
using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Kerek szám statisztika sor: egy osztó (pl. 1000) alapján csoportosított eredmény
    /// </summary>
    public class RoundNumberRow
    {
        public long   DivisorValue { get; set; }
        public string DivisorLabel { get; set; } = string.Empty;
        public int    Count         { get; set; }
        public double Percentage    { get; set; }
        public double ExpectedPct   { get; set; }
        /// <summary>
        /// An ExpectedPct of 0 or less gives a ratio of 0; otherwise 6.0 over 2.5 gives 2.40, which
        /// with a nonzero Count marks the row suspicious.
        /// </summary>
        public double Ratio         => ExpectedPct > 0 ? Math.Round(Percentage / ExpectedPct, 2) : 0;
        public bool   IsSuspicious  => Ratio >= 2.0 && Count > 0;
        public string Status        => IsSuspicious ? "⚠️ Gyanús" : "✅ OK";
        public string RatioFormatted => Count > 0 ? $"{Ratio:N2}×" : "–";
    }
}
