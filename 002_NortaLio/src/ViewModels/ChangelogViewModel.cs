/*
 * Loads a changelog index through ChangelogService and shows one release at a time for data
 * binding. LoadCommand runs RefreshAsync, which reads the index, replaces Releases and selects the
 * first entry. The SelectedRelease setter then starts LoadSelectedReleaseAsync without awaiting
 * it. That method reads the release's document on a worker thread, keeps only user-visible entries
 * and groups them by category with an icon. Collections are replaced rather than changed in place,
 * so the private setters raise the dependent flags themselves. Both load paths share IsLoading and
 * ErrorMessage, and they report failures there instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace NortaLio.ViewModels
{
    public class ChangelogViewModel : ObservableObject
    {
        private readonly ChangelogService _changelogService;

        private ChangelogIndexEntry? _selectedRelease;
        private ObservableCollection<ChangelogIndexEntry> _releases = new();
        private ObservableCollection<ChangelogEntry> _visibleEntries = new();
        private ObservableCollection<ChangelogCategoryGroup> _categoryGroups = new();
        private string _selectedReleaseTitle = "Változásnapló";
        private string _selectedReleaseSummary = string.Empty;
        private string _selectedReleaseMeta = string.Empty;
        private string _errorMessage = string.Empty;
        private bool _isLoading;

        public ChangelogViewModel(ChangelogService changelogService)
        {
            _changelogService = changelogService;
            // RefreshAsync does all its work synchronously and returns an already completed task,
            // so the command finishes before the selected release's document has loaded.
            LoadCommand = new AsyncRelayCommand(RefreshAsync);
        }

        public IAsyncRelayCommand LoadCommand { get; }

        public ObservableCollection<ChangelogIndexEntry> Releases
        {
            get => _releases;
            private set
            {
                SetProperty(ref _releases, value);
                // HasReleases reads Releases.Count, and nothing else raises it when the whole
                // collection is swapped, so it must be notified here.
                OnPropertyChanged(nameof(HasReleases));
            }
        }

        public ChangelogIndexEntry? SelectedRelease
        {
            get => _selectedRelease;
            set
            {
                // SetProperty returns false when the value is unchanged, so re-selecting the
                // current release does not reload it. Setting null clears the selection without
                // starting a load.
                if (SetProperty(ref _selectedRelease, value) && value != null)
                {
                    // The task is discarded because LoadSelectedReleaseAsync catches its own
                    // exceptions and reports them through ErrorMessage rather than to this caller.
                    _ = LoadSelectedReleaseAsync(value);
                }
            }
        }

        public ObservableCollection<ChangelogEntry> VisibleEntries
        {
            get => _visibleEntries;
            private set
            {
                SetProperty(ref _visibleEntries, value);
                // HasEntries and EntryCountText are both computed from VisibleEntries.Count, so
                // each needs an explicit notification when the collection is replaced.
                OnPropertyChanged(nameof(HasEntries));
                OnPropertyChanged(nameof(EntryCountText));
            }
        }

        public ObservableCollection<ChangelogCategoryGroup> CategoryGroups
        {
            get => _categoryGroups;
            private set => SetProperty(ref _categoryGroups, value);
        }

        public string SelectedReleaseTitle
        {
            get => _selectedReleaseTitle;
            private set => SetProperty(ref _selectedReleaseTitle, value);
        }

        public string SelectedReleaseSummary
        {
            get => _selectedReleaseSummary;
            private set => SetProperty(ref _selectedReleaseSummary, value);
        }

        public string SelectedReleaseMeta
        {
            get => _selectedReleaseMeta;
            private set => SetProperty(ref _selectedReleaseMeta, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                SetProperty(ref _errorMessage, value);
                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
        public bool HasReleases => Releases.Count > 0;
        public bool HasEntries => VisibleEntries.Count > 0;

        /// <summary>
        /// N0 formats the count with the current culture's group separator and no decimals. For
        /// example, 1234 becomes "1,234" under an English culture.
        /// </summary>
        public string EntryCountText => HasEntries
            ? $"{VisibleEntries.Count:N0} felhasználót érintő változás"
            : "Nincs felhasználót érintő változás";

        private Task RefreshAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                var releases = _changelogService.LoadIndex();
                Releases = new ObservableCollection<ChangelogIndexEntry>(releases);

                // An empty index clears any earlier selection and sets a message. Returning here
                // skips the selection step, so no document load starts.
                if (Releases.Count == 0)
                {
                    ClearSelectionState();
                    ErrorMessage = "Nem található changelog adat a kimeneti könyvtárban.";
                    return Task.CompletedTask;
                }

                // Assigning through the property, not the field, is what triggers
                // LoadSelectedReleaseAsync for the first release.
                SelectedRelease = Releases[0];
            }
            catch (Exception ex)
            {
                // A failed index load clears the release list too, so no stale releases remain
                // selectable next to the error message.
                ClearSelectionState();
                ErrorMessage = $"A changelog betöltése sikertelen: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }

            return Task.CompletedTask;
        }

        private async Task LoadSelectedReleaseAsync(ChangelogIndexEntry release)
        {
            try
            {
                IsLoading = true;
                ErrorMessage = string.Empty;

                // Task.Run moves the document read off the calling thread. The await resumes on
                // the captured context, so the property updates below happen there.
                var document = await Task.Run(() => _changelogService.LoadDocument(release.File));
                if (document == null)
                {
                    VisibleEntries = new ObservableCollection<ChangelogEntry>();
                    CategoryGroups = new ObservableCollection<ChangelogCategoryGroup>();
                    // With no document to read from, the title falls back to the index entry's
                    // Version.
                    SelectedReleaseTitle = release.Title ?? release.Version;
                    SelectedReleaseSummary = release.Summary ?? string.Empty;
                    SelectedReleaseMeta = BuildMetaText(release);
                    ErrorMessage = "A kiválasztott verzió részletes changelog fájlja nem található.";
                    return;
                }

                // When a document was found, a missing index title falls back to the document's
                // own Version instead of the index entry's.
                SelectedReleaseTitle = release.Title ?? document.Version;
                SelectedReleaseSummary = release.Summary ?? string.Empty;
                SelectedReleaseMeta = BuildMetaText(release);

                // Csak a felhasználót érintő változásokat mutatjuk (impact.userVisible == true)
                var visibleEntries = document.Entries
                    .Where(entry => entry.Impact?.UserVisible == true);

                VisibleEntries = new ObservableCollection<ChangelogEntry>(visibleEntries);

                // A null or whitespace category is grouped under a shared fallback key. Groups are
                // sorted by key with the default string comparer, and GroupBy keeps the entries'
                // original order inside each group.
                var groups = VisibleEntries
                    .GroupBy(entry => string.IsNullOrWhiteSpace(entry.Category) ? "Egyéb" : entry.Category)
                    .OrderBy(group => group.Key)
                    .Select(group => new ChangelogCategoryGroup
                    {
                        Category = group.Key,
                        Icon = GetCategoryIcon(group.Key),
                        Entries = group.ToList()
                    });

                CategoryGroups = new ObservableCollection<ChangelogCategoryGroup>(groups);
            }
            catch (Exception ex)
            {
                VisibleEntries = new ObservableCollection<ChangelogEntry>();
                CategoryGroups = new ObservableCollection<ChangelogCategoryGroup>();
                ErrorMessage = $"A részletes changelog betöltése sikertelen: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Joins only the non-blank fields, in the order version, type, date, so no empty segment
        /// appears. For example, Version "1.2.0", ReleaseType "minor" and a blank Date give "1.2.0
        /// • minor".
        /// </summary>
        private static string BuildMetaText(ChangelogIndexEntry release)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(release.Version))
                parts.Add(release.Version!);

            if (!string.IsNullOrWhiteSpace(release.ReleaseType))
                parts.Add(release.ReleaseType!);

            if (!string.IsNullOrWhiteSpace(release.Date))
                parts.Add(release.Date!);

            return string.Join(" • ", parts);
        }

        private static string GetCategoryIcon(string category)
        {
            // Lowercasing with the invariant culture lets "Fix" or "FIX" map the same as "fix".
            // The fallback group key and any unknown category get the default icon.
            return category.ToLowerInvariant() switch
            {
                "feature" => "✨",
                "documentation" => "📚",
                "fix" => "🛠️",
                "improvement" => "🚀",
                "breaking-change" => "⚠️",
                _ => "📝"
            };
        }

        private void ClearSelectionState()
        {
            Releases = new ObservableCollection<ChangelogIndexEntry>();
            // The field is cleared directly and the change is raised by hand, so bindings see the
            // empty selection and the setter's load logic is not involved.
            _selectedRelease = null;
            OnPropertyChanged(nameof(SelectedRelease));
            VisibleEntries = new ObservableCollection<ChangelogEntry>();
            CategoryGroups = new ObservableCollection<ChangelogCategoryGroup>();
            SelectedReleaseTitle = "Változásnapló";
            SelectedReleaseSummary = string.Empty;
            SelectedReleaseMeta = string.Empty;
        }
    }
}
