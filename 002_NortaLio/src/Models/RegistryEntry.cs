/*
 * Registry record for one database file; FilePath is not stored but is recombined from the current
 * DuckDbDirectory setting and FileName on every read.
 */
using System;

namespace NortaLio.Models
{
    /// <summary>
    /// Egy adatbázisfájl nyilvántartási bejegyzése.
    /// </summary>
    public class RegistryEntry
    {
        public string FileName { get; set; } = string.Empty;
        public string FilePath => System.IO.Path.Combine(AppSettings.Instance.DuckDbDirectory, FileName);

        public string CompanyName { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public string CompanyYear { get; set; } = string.Empty;
        public DateTime LastAccess { get; set; }
    }
}
