/*
 * Describes how one spreadsheet column maps into a database table: whether it is imported, whether
 * it is the primary key, its source and target names, its chosen column type and some sample
 * values. The ObservableProperty fields generate notifying public properties for binding, which is
 * why the class is partial.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NortaLio.Models
{
    public partial class ImportColumnConfig : ObservableObject
    {
        /// <summary>
        /// The type choices offered for each column; SelectedType is expected to hold one of these
        /// strings.
        /// </summary>
        public static readonly string[] AvailableTypes = new[]
        {
            "VARCHAR", "INTEGER", "BIGINT", "DECIMAL(18,2)", "DECIMAL(38,10)", "DATE", "TIMESTAMP", "BOOLEAN"
        };

        /// <summary>
        /// New columns are included by default and must be switched off explicitly.
        /// </summary>
        [ObservableProperty]
        private bool _include = true;

        [ObservableProperty]
        private bool _isPrimaryKey;

        /// <summary>
        /// NotNull lets the generated property be treated as non-null by the nullability analysis
        /// even though the field is declared nullable.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private string? _excelColumnName = string.Empty;

        [ObservableProperty]
        [NotNull]
        private string? _dbColumnName = string.Empty;

        /// <summary>
        /// Starts as "VARCHAR", the first entry of AvailableTypes.
        /// </summary>
        [ObservableProperty]
        [NotNull]
        private string? _selectedType = "VARCHAR";

        [ObservableProperty]
        [NotNull]
        private string? _sampleValues = string.Empty; // Egy-két példa az oszlopból támogató szándékkal
    }
}
