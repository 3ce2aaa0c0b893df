/*
 * Holds one document row as plain settable properties with no logic; string fields start empty
 * rather than null.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;

namespace NortaLio.Views
{
    public class DocumentItem
    {
        public string KSzamla { get; set; } = "";
        public string TSzamla { get; set; } = "";
        public string Szoveg { get; set; } = "";
        public decimal Osszeg { get; set; }
        public string DevNem { get; set; } = "";
        /// <summary>
        /// Unlike Osszeg, which defaults to zero, DevOsszeg, AfaAlap and both dates are nullable,
        /// so an unset value stays distinct from zero.
        /// </summary>
        public decimal? DevOsszeg { get; set; }
        public string AfaKulcs { get; set; } = "";
        public decimal? AfaAlap { get; set; }
        public DateTime? TeljDatum { get; set; }
        public DateTime? FizHatarido { get; set; }
        public string PuAzo { get; set; } = "";
    }
}
