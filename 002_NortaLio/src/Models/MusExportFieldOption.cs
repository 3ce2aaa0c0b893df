/*
 * Pairs a column's name and label with an IsSelected flag that raises change notifications when it
 * is toggled.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models;

public partial class MusExportFieldOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string ColumnName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
