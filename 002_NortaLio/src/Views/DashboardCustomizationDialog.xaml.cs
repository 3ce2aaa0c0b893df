/*
 * Provides a dialog where dashboard tiles can be reordered and shown or hidden, with at most
 * MaxVisibleTiles visible at once. The constructor copies each tile definition into an observable
 * item and listens to its changes. A change that goes over the cap is reverted under a suppression
 * flag, and VisibleCount is recounted after every visibility change. Items holds the resulting
 * order and visibility, and Save or Cancel sets DialogResult.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using NortaLio.Models;

namespace NortaLio.Views;

public partial class DashboardCustomizationItem : ObservableObject
{
    public string Key { get; set; } = string.Empty;
    public string TitleText { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public Brush HeaderBackground { get; set; } = Brushes.Gray;

    /// <summary>
    /// The generated IsVisible property also raises a change for RowOpacity, so the bound row dims
    /// or brightens with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowOpacity))]
    private bool _isVisible = true;

    public double RowOpacity => IsVisible ? 1.0 : 0.45;
}

public partial class DashboardCustomizationDialog : Window, INotifyPropertyChanged
{
    public const int MaxVisibleTiles = 6;

    private int _visibleCount;
    public int VisibleCount
    {
        get => _visibleCount;
        // VisibleCountText is computed from the count, so it must be notified on every assignment
        // along with the count.
        private set { _visibleCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(VisibleCountText)); }
    }
    public string VisibleCountText => $"{VisibleCount} / {MaxVisibleTiles} csempe látható";

    public ObservableCollection<DashboardCustomizationItem> Items { get; } = new();

    /// <summary>Átadott érték: a csempék definíciója és azok láthatósága.</summary>
    public DashboardCustomizationDialog(IEnumerable<DashboardTileDefinition> currentTiles)
    {
        InitializeComponent();
        // The dialog binds to itself, which is why it implements INotifyPropertyChanged for
        // VisibleCount.
        DataContext = this;

        foreach (var t in currentTiles)
        {
            var item = new DashboardCustomizationItem
            {
                Key = t.Key,
                TitleText = t.TitleText,
                Icon = t.Icon,
                HeaderBackground = t.HeaderBackground,
                IsVisible = t.IsVisibleInDashboard,
            };
            item.PropertyChanged += OnItemPropertyChanged;
            Items.Add(item);
        }
        // Incoming visibility is taken as given, so input with more than six visible tiles is not
        // trimmed; the cap only blocks later switches to visible.
        VisibleCount = Items.Count(i => i.IsVisible);
    }

    private bool _suppressValidation;

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressValidation || e.PropertyName != nameof(DashboardCustomizationItem.IsVisible)) return;
        if (sender is not DashboardCustomizationItem changed) return;

        // Ha a bekapcsolás után a látható csempék száma meghaladja a maximumot,
        // visszavonjuk és értesítjük a felhasználót.
        if (changed.IsVisible && Items.Count(i => i.IsVisible) > MaxVisibleTiles)
        {
            // Resetting IsVisible raises this handler again; the flag makes that nested call
            // return at once instead of validating and recounting twice.
            _suppressValidation = true;
            changed.IsVisible = false;
            _suppressValidation = false;
            MessageBox.Show(
                $"Maximum {MaxVisibleTiles} csempe jeleníthető meg egyszerre a dashboardon.\n\n" +
                "Egy meglévő csempe elrejtése után kapcsolhat be újat.",
                "Maximum csempe elérve", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // The recount runs after a revert as well, because the nested event it raised was
        // suppressed.
        VisibleCount = Items.Count(i => i.IsVisible);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is DashboardCustomizationItem item)
        {
            var idx = Items.IndexOf(item);
            if (idx > 0) Items.Move(idx, idx - 1);
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is DashboardCustomizationItem item)
        {
            var idx = Items.IndexOf(item);
            // The idx >= 0 check skips an item that is not in the list, and the last item cannot
            // move down.
            if (idx >= 0 && idx < Items.Count - 1) Items.Move(idx, idx + 1);
        }
    }

    /// <summary>
    /// Setting DialogResult closes the window when it was opened with ShowDialog and gives that
    /// result to the caller.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
