using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models
{
    /// <summary>
    /// Egy munkalap kiválasztható elem a DataGrid-ben
    /// </summary>
    public partial class SheetSelectionItem : ObservableObject
    {
        /// <summary>
        /// The toolkit generates the public SheetName and IsSelected properties with change
        /// notification from these fields.
        /// </summary>
        [ObservableProperty]
        private string _sheetName = string.Empty;

        /// <summary>
        /// Sheets start selected, so the user deselects the ones to skip.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;
    }
}
