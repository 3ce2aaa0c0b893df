/*
 * Holds one ledger account's row: its code, name and type, debit and credit totals, a balance, an
 * item count and min/max amounts. It also has twelve monthly columns. GetMonthlyBalance and
 * SetMonthlyBalance map a month number onto those columns, so callers can loop over 1 to 12
 * instead of naming each property.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models
{
    /// <summary>
    /// Főkönyv térképezés eredménye - számlából generált főkönyv sor
    /// </summary>
    public class GeneralLedgerStatement
    {
        public string Tkod { get; set; } = string.Empty;
        public string Nev { get; set; } = string.Empty;
        public string Tipus { get; set; } = string.Empty; // "Eszközök", "Kötelezettségek", etc.

        public decimal Tartozik { get; set; }
        public decimal Kovetel { get; set; }
        /// <summary>
        /// Stored on its own; nothing here derives it from Tartozik and Kovetel, so callers must
        /// keep the three consistent.
        /// </summary>
        public decimal Egyenleg { get; set; }
        /// <summary>
        /// Number of items counted into this row.
        /// </summary>
        public int Tetelek { get; set; }

        // Min-Max számítás
        public decimal MaxAmount { get; set; }
        public decimal MinPositiveAmount { get; set; }
        public decimal MinAmount { get; set; }

        // Egyszerűsített oszlopok: 12 hónap
        public decimal Month01 { get; set; }
        public decimal Month02 { get; set; }
        public decimal Month03 { get; set; }
        public decimal Month04 { get; set; }
        public decimal Month05 { get; set; }
        public decimal Month06 { get; set; }
        public decimal Month07 { get; set; }
        public decimal Month08 { get; set; }
        public decimal Month09 { get; set; }
        public decimal Month10 { get; set; }
        public decimal Month11 { get; set; }
        public decimal Month12 { get; set; }

        /// <summary>
        /// Egy adott hónap egyenlegének lekérése (1-12)
        /// </summary>
        public decimal GetMonthlyBalance(int month)
        {
            // Any month outside 1 to 12 yields 0. For example, GetMonthlyBalance(13) returns 0m,
            // which looks the same as a month whose balance really is zero.
            return month switch
            {
                1 => Month01,
                2 => Month02,
                3 => Month03,
                4 => Month04,
                5 => Month05,
                6 => Month06,
                7 => Month07,
                8 => Month08,
                9 => Month09,
                10 => Month10,
                11 => Month11,
                12 => Month12,
                _ => 0m
            };
        }

        /// <summary>
        /// Egy adott hónap egyenlegének beállítása (1-12)
        /// </summary>
        public void SetMonthlyBalance(int month, decimal value)
        {
            // Numbers outside 1 to 12 match no case, so the call changes nothing and reports no
            // error.
            switch (month)
            {
                case 1: Month01 = value; break;
                case 2: Month02 = value; break;
                case 3: Month03 = value; break;
                case 4: Month04 = value; break;
                case 5: Month05 = value; break;
                case 6: Month06 = value; break;
                case 7: Month07 = value; break;
                case 8: Month08 = value; break;
                case 9: Month09 = value; break;
                case 10: Month10 = value; break;
                case 11: Month11 = value; break;
                case 12: Month12 = value; break;
            }
        }
    }
}
