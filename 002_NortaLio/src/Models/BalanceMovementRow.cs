using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Egyetlen számlához tartozó havi mozgásadatok.
    /// </summary>
    public class BalanceMovementRow
    {
        public string Szamlaszam { get; set; } = string.Empty;
        public string SzamlaNev { get; set; } = string.Empty;

        public int Ev { get; set; }
        public int Honap { get; set; }
        public string IdoszakFormatted =>
            $"{Ev}/{Honap:D2}";

        /// <summary>Nyitó érték (forgalmi egyenleg a hónap elején).</summary>
        public decimal Nyito { get; set; }

        /// <summary>Hónap tartozik összesen.</summary>
        public decimal Tartozik { get; set; }

        /// <summary>Hónap követel összesen.</summary>
        public decimal Kovetel { get; set; }

        /// <summary>Záró érték.</summary>
        public decimal Zaro { get; set; }

        /// <summary>Záró - Nyitó különbség.</summary>
        public decimal Valtozas => Zaro - Nyito;

        /// <summary>
        /// Százalékos változás a Nyito-hoz képest.
        /// 999.9 ha Nyito=0 és Zaro≠0.
        /// </summary>
        public double ValtozasPct
        {
            get
            {
                // A zero opening with a zero closing counts as no change; a zero opening with a
                // nonzero closing is capped at 999.9, which the formatter shows as ">999%".
                if (Nyito == 0m) return Zaro == 0m ? 0.0 : 999.9;
                // Both sides are taken as absolute values, so the result is never negative, e.g.
                // Nyito -200, Zaro -150 gives |50|/|200|*100 = 25.0. The decimal result is
                // converted to double for display.
                return (double)(Math.Abs(Valtozas) / Math.Abs(Nyito) * 100m);
            }
        }

        /// <summary>Gyanús változás.</summary>
        public bool IsAnomaly { get; set; }

        public string NyitoFormatted => Nyito.ToString("N0");
        public string TartozikFormatted => Tartozik.ToString("N0");
        public string KovetelFormatted => Kovetel.ToString("N0");
        public string ZaroFormatted => Zaro.ToString("N0");
        public string ValtozasFormatted
        {
            get
            {
                var s = Valtozas.ToString("N0");
                // A plus sign is added only for positive changes; negative values already carry
                // their minus sign from N0, and zero gets no sign.
                return Valtozas > 0 ? "+" + s : s;
            }
        }
        /// <summary>
        /// The 999 threshold catches the 999.9 sentinel and any real ratio of 999% or more.
        /// </summary>
        public string ValtozasPctFormatted => ValtozasPct >= 999 ? ">999%" : $"{ValtozasPct:N1}%";

        /// <summary>Anomália leírás — DataGrid tooltip-hez.</summary>
        public string AnomaliaTipus { get; set; } = string.Empty;
    }
}
