using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace NortaLio.Models;

/// <summary>
/// Dashboard tile metadata plus per-item visibility state for the dock menu.
/// </summary>
public partial class DashboardTileDefinition : ObservableObject
{
    /// <summary>
    /// Subscribes to the settings singleton so IsEnabled re-evaluates when a company opens or
    /// closes. The handler is never removed, so the singleton keeps every tile alive.
    /// </summary>
    public DashboardTileDefinition()
    {
        AppSettings.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettings.HasOpenCompany))
            {
                OnPropertyChanged(nameof(IsEnabled));
            }
        };
    }

    /// <summary>Stable tile key.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Card title.</summary>
    public string TitleText { get; set; } = string.Empty;

    /// <summary>Card icon glyph.</summary>
    public string Icon { get; set; } = string.Empty;

    /// <summary>Card subtitle text.</summary>
    public string DescriptionText { get; set; } = string.Empty;

    /// <summary>Lottie asset path/URI.</summary>
    public string LottieSource { get; set; } = string.Empty;

    /// <summary>Header background color.</summary>
    public Brush HeaderBackground { get; set; } = Brushes.Gray;

    /// <summary>True when the tile needs an open company.</summary>
    public bool RequiresOpenCompany { get; set; }

    /// <summary>True when the tile is enabled in the current session.</summary>
    public bool IsEnabled => !RequiresOpenCompany || AppSettings.Instance.HasOpenCompany;

    /// <summary>Visibility selected by the user in the dock menu.</summary>
    [ObservableProperty]
    private bool _isVisibleInDashboard = true;

    /// <summary>Display order used by the dock menu.</summary>
    public int Order { get; set; }
}
