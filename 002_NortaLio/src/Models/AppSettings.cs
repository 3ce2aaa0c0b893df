/*
 * Holds one process-wide instance of application state. It keeps UI flags for the open company,
 * access, updates and offline mode, along with saved preferences for Excel export, MNB sync dates,
 * update channel and the last opened company. The private constructor fills the saved fields
 * straight from SettingsFileService.LoadSettings, so loading never runs the change handlers or
 * writes back. After that, each saved setting's change handler reloads the whole settings object,
 * overwrites its own field and saves it again. Derived display properties are refreshed through
 * NotifyPropertyChangedFor on the fields they read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NortaLio.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace NortaLio.Models
{
    /// <summary>
    /// Singleton class to hold global application settings and state.
    /// Implements INotifyPropertyChanged via CommunityToolkit.Mvvm.
    /// </summary>
    public partial class AppSettings : ObservableObject
    {
        /// <summary>
        /// Starting value of _excelExportMaxRowsPerSheet; the constructor replaces it with the
        /// clamped saved value.
        /// </summary>
        public const int DefaultExcelExportMaxRowsPerSheet = 800000;
        /// <summary>
        /// Upper bound of the row-cap clamp, 2^20, the row limit of an xlsx worksheet.
        /// </summary>
        public const int ExcelWorksheetMaxRowCount = 1048576;

        // Singleton instance
        private static AppSettings? _instance;
        /// <summary>
        /// The first access runs the private constructor, which reads the settings file; later
        /// accesses return that same object.
        /// </summary>
        public static AppSettings Instance => _instance ??= new AppSettings();

        // --- BINDABLE GLOBAL PROPERTIES (UI triggers) ---

        [ObservablePropertyAttribute]
        [NotifyPropertyChangedForAttribute(nameof(HasOpenCompanyAndAccess))]
        private bool _hasOpenCompany;

        /// <summary>
        /// Together with _hasOpenCompany this feeds HasOpenCompanyAndAccess, and the attribute
        /// raises its change notification whenever either flag flips.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedForAttribute(nameof(HasOpenCompanyAndAccess))]
        private bool _hasValidAccess;

        /// <summary>
        /// Changing the version also refreshes UpdateAvailableTooltip, which falls back to a
        /// version-less text when this is blank.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedForAttribute(nameof(UpdateAvailableTooltip))]
        private string _availableUpdateVersion = string.Empty;

        [ObservablePropertyAttribute]
        private bool _isUpdateAvailable;

        [ObservablePropertyAttribute]
        private string _availableUpdateNotesMarkdown = string.Empty;

        /// <summary>
        /// Both this flag and the day count below raise OfflineWarningText, so the banner text
        /// follows either change.
        /// </summary>
        [ObservablePropertyAttribute]
        [NotifyPropertyChangedForAttribute(nameof(OfflineWarningText))]
        private bool _isOfflineMode;

        [ObservablePropertyAttribute]
        [NotifyPropertyChangedForAttribute(nameof(OfflineWarningText))]
        private int _offlineDaysRemaining;


        // --- CORE STATE PROPERTIES ---

        [ObservablePropertyAttribute]
        private DbInfo? _openCompanyInfo;

        /// <summary>
        /// Setting this runs OnOpenCompanyFilePathChanged, which records history only if
        /// OpenCompanyInfo is already non-null, so OpenCompanyInfo must be assigned first.
        /// </summary>
        [ObservablePropertyAttribute]
        private string? _openCompanyFilePath;

        /// <summary>
        /// Read from saved settings in the constructor; there is no change handler, so later
        /// changes to it or to _databaseType are not written back from this class.
        /// </summary>
        [ObservablePropertyAttribute]
        private string _duckDbDirectory;

        [ObservablePropertyAttribute]
        private string _databaseType;

        [ObservablePropertyAttribute]
        private bool _excelExportIncludeHeader = true;

        [ObservablePropertyAttribute]
        private bool _excelExportUseHungarianColumnNames = true;

        /// <summary>
        /// A plain field rather than a generated property, because the hand-written
        /// ExcelExportMaxRowsPerSheet clamps the value before storing it.
        /// </summary>
        private int _excelExportMaxRowsPerSheet = DefaultExcelExportMaxRowsPerSheet;

        [ObservablePropertyAttribute]
        private DateTime? _mnbSyncFromDate;

        [ObservablePropertyAttribute]
        private DateTime? _mnbSyncToDate;

        /// <summary>
        /// The constructor replaces this with the normalized saved channel.
        /// </summary>
        [ObservablePropertyAttribute]
        private string _updateChannel = "stable";

        [ObservablePropertyAttribute]
        private bool _betaChannelAcknowledged;

        // --- LAST OPENED COMPANY PROPERTIES ---

        [ObservablePropertyAttribute]
        private string? _lastOpenedCompanyPath;

        [ObservablePropertyAttribute]
        private string? _lastOpenedCompanyName;

        [ObservablePropertyAttribute]
        private string? _lastOpenedCompanyTaxNumber;

        [ObservablePropertyAttribute]
        private string? _lastOpenedCompanyYear;

        [ObservablePropertyAttribute]
        private DateTime? _lastOpenedCompanyDate;

        /// <summary>
        /// Gets the tooltip text for the update available button.
        /// </summary>
        public string UpdateAvailableTooltip
        {
            get
            {
                // A null, empty or whitespace-only version gets the generic message.
                if (!string.IsNullOrWhiteSpace(AvailableUpdateVersion))
                {
                    return $"Új verzió érhető el: {AvailableUpdateVersion}";
                }
                return "Új verzió érhető el.";
            }
        }

        /// <summary>
        /// Computed property to check if specific buttons should be enabled, using only app context.
        /// </summary>
        public bool HasOpenCompanyAndAccess => HasOpenCompany && HasValidAccess;

        /// <summary>
        /// Gets the warning text for offline mode.
        /// </summary>
        public string OfflineWarningText => OfflineDaysRemaining == 1
            ? "⚠\uFE0F Offline mód – holnap online ellenőrzés szükséges!"
            : $"⚠\uFE0F Offline mód – {OfflineDaysRemaining} nap múlva online ellenőrzés szükséges";

        /// <summary>
        /// Maximum number of data rows per worksheet before spilling to the next sheet.
        /// </summary>
        public int ExcelExportMaxRowsPerSheet
        {
            get => _excelExportMaxRowsPerSheet;
            set
            {
                // Out-of-range input is clamped rather than rejected: 0 becomes 1 and 2,000,000
                // becomes 1,048,576.
                var normalized = Math.Clamp(value, 1, ExcelWorksheetMaxRowCount);
                // SetProperty returns false when the clamped value equals the current one, so an
                // unchanged value causes no file write.
                if (SetProperty(ref _excelExportMaxRowsPerSheet, normalized))
                {
                    // The saved object is reloaded and only one field is overwritten, so the other
                    // saved settings keep their file values.
                    var saved = SettingsFileService.LoadSettings();
                    saved.ExcelExportMaxRowsPerSheet = normalized;
                    SettingsFileService.SaveSettings(saved);
                }
            }
        }

        /// <summary>
        /// Időbélyeg szöveges megjelenítése a "Utolsó megnyitott cégek" panelhez.
        /// </summary>
        public string LastOpenedCompanyDateText
        {
            get
            {
                if (!LastOpenedCompanyDate.HasValue)
                    return "-";
                
                // Both sides use local time, because the handler below stamps
                // LastOpenedCompanyDate with DateTime.Now.
                var diff = DateTime.Now - LastOpenedCompanyDate.Value;
                
                if (diff.TotalMinutes < 1)
                    return "Épp most";
                // F0 rounds, so 59.6 minutes shows as "60 perce".
                if (diff.TotalMinutes < 60)
                    return $"{diff.TotalMinutes:F0} perce";
                // For example, 90 minutes is past the minute branch, and TotalHours is 1.5, which
                // shows as "2 órája".
                if (diff.TotalHours < 24)
                    return $"{diff.TotalHours:F0} órája";
                // A gap of 24 to 48 hours shows as "Tegnap"; 30 hours, for instance, is 1.25 days.
                if (diff.TotalDays < 2)
                    return "Tegnap";
                if (diff.TotalDays < 7)
                    return $"{diff.TotalDays:F0} napja";
                
                // Gaps of seven days or more show the absolute timestamp instead of a relative
                // one.
                return LastOpenedCompanyDate.Value.ToString("yyyy.MM.dd. HH:mm");
            }
        }

        // --- CONSTRUCTOR ---
        private AppSettings()
        {
            // Backing fields are assigned directly so the generated On...Changed handlers do not
            // fire and resave the file during construction.
            _hasOpenCompany = false;
            var saved = SettingsFileService.LoadSettings();
            _duckDbDirectory = saved.DuckDbDirectory;
            _databaseType = saved.DatabaseType;
            _lastOpenedCompanyPath = saved.LastOpenedCompanyPath;
            _lastOpenedCompanyName = saved.LastOpenedCompanyName;
            _lastOpenedCompanyTaxNumber = saved.LastOpenedCompanyTaxNumber;
            _lastOpenedCompanyYear = saved.LastOpenedCompanyYear;
            _lastOpenedCompanyDate = saved.LastOpenedCompanyDate;
            _excelExportIncludeHeader = saved.ExcelExportIncludeHeader;
            _excelExportUseHungarianColumnNames = saved.ExcelExportUseHungarianColumnNames;
            // This applies the same clamp as the setter, so an out-of-range saved value such as 0
            // loads as 1.
            _excelExportMaxRowsPerSheet = Math.Clamp(saved.ExcelExportMaxRowsPerSheet, 1, ExcelWorksheetMaxRowCount);
            _mnbSyncFromDate = saved.MnbSyncFromDate;
            _mnbSyncToDate = saved.MnbSyncToDate;
            _betaChannelAcknowledged = saved.BetaChannelAcknowledged;
            // A saved "beta" survives only if the acknowledgement was saved as well; otherwise the
            // channel starts as "stable".
            _updateChannel = NormalizeUpdateChannel(saved.UpdateChannel, _betaChannelAcknowledged);
        }

        /// <summary>
        /// The comparison ignores case, so "BETA" with acknowledgement gives "beta". Null, any
        /// other string, or beta without acknowledgement gives "stable".
        /// </summary>
        private static string NormalizeUpdateChannel(string? value, bool betaAcknowledged)
        {
            if (string.Equals(value, "beta", StringComparison.OrdinalIgnoreCase) &&
                betaAcknowledged)
            {
                return "beta";
            }

            return "stable";
        }

        partial void OnExcelExportIncludeHeaderChanged(bool value)
        {
            var saved = SettingsFileService.LoadSettings();
            saved.ExcelExportIncludeHeader = value;
            SettingsFileService.SaveSettings(saved);
        }

        partial void OnExcelExportUseHungarianColumnNamesChanged(bool value)
        {
            var saved = SettingsFileService.LoadSettings();
            saved.ExcelExportUseHungarianColumnNames = value;
            SettingsFileService.SaveSettings(saved);
        }

        partial void OnMnbSyncFromDateChanged(DateTime? value)
        {
            var saved = SettingsFileService.LoadSettings();
            saved.MnbSyncFromDate = value;
            SettingsFileService.SaveSettings(saved);
        }

        partial void OnMnbSyncToDateChanged(DateTime? value)
        {
            var saved = SettingsFileService.LoadSettings();
            saved.MnbSyncToDate = value;
            SettingsFileService.SaveSettings(saved);
        }

        partial void OnUpdateChannelChanged(string value)
        {
            var saved = SettingsFileService.LoadSettings();
            // Only the saved copy is normalized, and the in-memory UpdateChannel keeps the value
            // exactly as assigned.
            saved.UpdateChannel = NormalizeUpdateChannel(value, BetaChannelAcknowledged);
            SettingsFileService.SaveSettings(saved);
        }

        partial void OnBetaChannelAcknowledgedChanged(bool value)
        {
            var saved = SettingsFileService.LoadSettings();
            saved.BetaChannelAcknowledged = value;
            SettingsFileService.SaveSettings(saved);
        }

        /// <summary>
        /// A null or empty path, or a missing OpenCompanyInfo, leaves both the history and the file
        /// untouched.
        /// </summary>
        partial void OnOpenCompanyFilePathChanged(string? value)
        {
            // Automatically save to history when a company is opened
            if (!string.IsNullOrEmpty(value) && OpenCompanyInfo != null)
            {
                // These generated setters raise their own notifications, but they have no change
                // handlers, so they are saved together further down.
                LastOpenedCompanyPath = value;
                LastOpenedCompanyName = OpenCompanyInfo.Cegnev;
                LastOpenedCompanyTaxNumber = OpenCompanyInfo.Adoszam;
                LastOpenedCompanyYear = OpenCompanyInfo.CegEv;
                LastOpenedCompanyDate = DateTime.Now;
                
                // Trigger UI update for the date text
                OnPropertyChanged(nameof(LastOpenedCompanyDateText));
                
                // All five history fields are written in one reload-and-save, which keeps the
                // saved entry consistent with the in-memory one.
                var saved = SettingsFileService.LoadSettings();
                saved.LastOpenedCompanyPath = LastOpenedCompanyPath;
                saved.LastOpenedCompanyName = LastOpenedCompanyName;
                saved.LastOpenedCompanyTaxNumber = LastOpenedCompanyTaxNumber;
                saved.LastOpenedCompanyYear = LastOpenedCompanyYear;
                saved.LastOpenedCompanyDate = LastOpenedCompanyDate;
                SettingsFileService.SaveSettings(saved);
            }
        }
    }
}
