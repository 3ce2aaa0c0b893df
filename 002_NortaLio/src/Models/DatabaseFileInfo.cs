/*
 * Holds what is known about one loaded database file: its name and path, the parsed company data,
 * a validity flag and any error text. Every setter goes through SetProperty, so bound views are
 * notified only when a value actually changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace NortaLio.Models
{
    /// <summary>
    /// Egy betöltött adatbázis fájl alapadatai a partner összefoglalókhoz
    /// </summary>
    public class DatabaseFileInfo : ObservableObject
    {
        /// <summary>
        /// Name and path start as empty strings rather than null, so bindings read an empty value
        /// before a file is assigned.
        /// </summary>
        private string _fileName = string.Empty;
        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        private string _filePath = string.Empty;
        public string FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        /// <summary>
        /// Stays null until company data has been read for this file.
        /// </summary>
        private DbInfo? _dbInfo;
        public DbInfo? DbInfo
        {
            get => _dbInfo;
            set => SetProperty(ref _dbInfo, value);
        }

        private bool _isValid;
        public bool IsValid
        {
            get => _isValid;
            set => SetProperty(ref _isValid, value);
        }

        private string? _errorMessage;
        public string? ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        private bool _hasFullDetails;
        /// <summary>Véglegesítés: a teljes Könyvelő Pro lekérdezés lefutott (false = csak önálló fájl, kártyán nem improvizálunk).</summary>
        public bool HasFullDetails
        {
            get => _hasFullDetails;
            set => SetProperty(ref _hasFullDetails, value);
        }
    }
}
