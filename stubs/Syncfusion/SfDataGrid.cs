// Stand-in for the Syncfusion WPF SfDataGrid (paid, not used here): WPF's DataGrid with the members the query builder calls.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid
{
    public class SfDataGrid : DataGrid
    {
        public SfDataGrid()
        {
            IsReadOnly = true;
            GroupColumnDescriptions.CollectionChanged += (_, _) =>
            {
                Items.GroupDescriptions.Clear();
                foreach (var d in GroupColumnDescriptions) Items.GroupDescriptions.Add(new PropertyGroupDescription(d.ColumnName));
            };
        }

        public ObservableCollection<GroupColumnDescription> GroupColumnDescriptions { get; } = new();
        /// <summary>
        /// AllowGrouping, ShowGroupDropArea and AllowFiltering are only stored in this stub, while
        /// Syncfusion's grid uses them to enable grouping, show the group drop area and show filter
        /// controls.
        /// </summary>
        public bool AllowGrouping { get; set; }
        public bool ShowGroupDropArea { get; set; }
        public bool AllowFiltering { get; set; }
        public bool AllowSorting { get => CanUserSortColumns; set => CanUserSortColumns = value; }
    }

    public class GridTextColumn : DataGridTextColumn
    {
        private string _mappingName = "";
        public string MappingName { get => _mappingName; set { _mappingName = value; Binding = new Binding(value); } }
        public string? HeaderText { get => Header as string; set => Header = value; }
        public BindingBase? DisplayBinding { get => Binding; set => Binding = value; }
        public GridTextColumn GridColumn => this;
    }

    public class GroupColumnDescription
    {
        public string ColumnName { get; set; } = "";
    }
}

namespace Syncfusion.Windows.Tools.Controls
{
    internal sealed class Marker { }
}
