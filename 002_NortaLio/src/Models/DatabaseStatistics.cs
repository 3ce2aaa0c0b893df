/*
 * Keeps four counters and a last-update time for display and raises PropertyChanged from each
 * setter. LastUpdateText turns the time into a relative Hungarian phrase, measured against the
 * clock at the moment it is read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NortaLio.Models
{
    /// <summary>
    /// Adatbázis statisztikák a Fő menü üdvözlő panelén megjelenítéshez.
    /// </summary>
    public class DatabaseStatistics : INotifyPropertyChanged
    {
        private int _totalTransactions;
        public int TotalTransactions
        {
            get => _totalTransactions;
            set
            {
                // Notification fires on every assignment, even when the value is unchanged.
                _totalTransactions = value;
                OnPropertyChanged();
            }
        }

        private int _totalDocuments;
        public int TotalDocuments
        {
            get => _totalDocuments;
            set
            {
                _totalDocuments = value;
                OnPropertyChanged();
            }
        }

        private int _totalPartners;
        public int TotalPartners
        {
            get => _totalPartners;
            set
            {
                _totalPartners = value;
                OnPropertyChanged();
            }
        }

        private int _totalAccounts;
        public int TotalAccounts
        {
            get => _totalAccounts;
            set
            {
                _totalAccounts = value;
                OnPropertyChanged();
            }
        }

        private DateTime? _lastUpdate;
        public DateTime? LastUpdate
        {
            get => _lastUpdate;
            set
            {
                _lastUpdate = value;
                OnPropertyChanged();
                // LastUpdateText is derived from LastUpdate, so it must be re-announced here or
                // bound text would stay stale. It is not re-announced as time passes.
                OnPropertyChanged(nameof(LastUpdateText));
            }
        }

        /// <summary>
        /// Formázott utolsó frissítés szöveg
        /// </summary>
        public string LastUpdateText
        {
            get
            {
                if (!LastUpdate.HasValue)
                    return "Nincs adat";

                // A LastUpdate in the future gives a negative diff, which falls into the first
                // branch.
                var diff = DateTime.Now - LastUpdate.Value;

                // F0 rounds, so 59.6 minutes gives "60 perce" and 90 minutes (1.5 hours) gives "2
                // órája". From 24 hours up to 2 days the text is "tegnap", and from 7 days on it
                // shows the date itself.
                if (diff.TotalMinutes < 1)
                    return "Épp most frissítve";
                else if (diff.TotalMinutes < 60)
                    return $"Frissítve {diff.TotalMinutes:F0} perce";
                else if (diff.TotalHours < 24)
                    return $"Frissítve {diff.TotalHours:F0} órája";
                else if (diff.TotalDays < 2)
                    return "Frissítve tegnap";
                else if (diff.TotalDays < 7)
                    return $"Frissítve {diff.TotalDays:F0} napja";
                else
                    return $"Frissítve: {LastUpdate.Value:yyyy.MM.dd.}";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
