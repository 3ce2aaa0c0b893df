/*
 * Shows a modal list of allowed values for a query field with a lookup definition, lets the user
 * narrow it with search text and pick one value, or several through checkboxes when the operator
 * is In and the definition allows multi-select. The constructor validates the definition, decides
 * the selection mode, sets the labels, loads rows either from the configured static rows or by
 * running the configured query over a read-only connection, builds grid columns, wraps the rows in
 * a filtered view and preselects rows matching the current value. The order matters:
 * _searchColumns must be set before LoadRows because column validation reads it, and rows must be
 * in the grid before preselection. On acceptance SelectedValueText holds one value or a
 * comma-separated list and DialogResult becomes true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DuckDB.NET.Data;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Views
{
    public partial class QueryFieldLookupWindow : Window
    {
        /// <summary>
        /// Holds every loaded row; the grid sees them only through _rowsView, while the
        /// multi-select buttons and AcceptSelection walk _rows directly, so rows hidden by the
        /// search still count.
        /// </summary>
        private readonly ObservableCollection<QueryFieldLookupRow> _rows = new();
        private readonly QueryFieldLookupDefinition _lookupDefinition;
        private readonly bool _isMultiSelect;
        /// <summary>
        /// Case-insensitive set of column names the search text is matched against.
        /// </summary>
        private readonly HashSet<string> _searchColumns;
        private ICollectionView? _rowsView;

        public string SelectedValueText { get; private set; } = string.Empty;

        public QueryFieldLookupWindow(
            string connectionString,
            QueryField queryField,
            QueryOperator selectedOperator,
            string? currentValue)
        {
            InitializeComponent();
            // Without a lookup definition the constructor throws, so the window is never shown.
            _lookupDefinition = queryField.LookupDefinition
                ?? throw new InvalidOperationException("A kiválasztott mezőhöz nincs lookup konfiguráció.");

            // The definition needs a non-blank Query or at least one static row, a non-blank value
            // column name and at least one visible column.
            if ((string.IsNullOrWhiteSpace(_lookupDefinition.Query) && _lookupDefinition.StaticRows.Count == 0)
                || string.IsNullOrWhiteSpace(_lookupDefinition.ValueColumnName)
                || _lookupDefinition.VisibleColumnNames.Count == 0)
            {
                throw new InvalidOperationException(
                    "A lookup konfiguráció hiányos. Kötelező: Query vagy StaticRows, ValueColumnName, VisibleColumnNames.");
            }

            // Multi-select needs both the In operator and the definition flag; NotIn and every
            // other operator always get single selection.
            _isMultiSelect = selectedOperator.OperatorType == OperatorType.In && _lookupDefinition.AllowMultiSelectForIn;
            // Falls back to the visible columns when no search columns are configured; e.g. empty
            // SearchColumns with visible columns Code and Name searches Code and Name.
            _searchColumns = (_lookupDefinition.SearchColumns.Count > 0
                    ? _lookupDefinition.SearchColumns
                    : _lookupDefinition.VisibleColumnNames)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            txtTitle.Text = string.IsNullOrWhiteSpace(_lookupDefinition.Title)
                ? queryField.DisplayName
                : _lookupDefinition.Title;
            txtSelectionMode.Text = _isMultiSelect
                ? "Jelölje ki a kívánt elemeket, majd kattintson a Kiválasztás gombra."
                : "Válasszon ki egy elemet a listából. Dupla kattintással is elfogadható.";
            txtSearchPlaceholder.Text = string.IsNullOrWhiteSpace(_lookupDefinition.SearchPlaceholder)
                ? "Keresés"
                : _lookupDefinition.SearchPlaceholder;
            btnSelect.Content = _isMultiSelect ? "Kiválasztott elemek" : "Kiválasztás";

            // Looked up by name, so if no element of that name exists the visibility step is
            // skipped instead of failing.
            if (FindName("selectionActionsPanel") is FrameworkElement selectionActionsPanel)
            {
                selectionActionsPanel.Visibility = _isMultiSelect
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // Rows are loaded and validated before the columns are built, so a configuration error
            // throws before any grid setup.
            LoadRows(connectionString);
            ConfigureGridColumns();

            // The default view over _rows gets FilterRow as its filter; TxtSearch_TextChanged
            // refreshes it.
            _rowsView = CollectionViewSource.GetDefaultView(_rows);
            _rowsView.Filter = FilterRow;
            lookupGrid.ItemsSource = _rowsView;

            // Runs after ItemsSource is set, because selecting a row needs it to be an item of the
            // grid.
            PreselectCurrentValue(currentValue);
        }

        private void LoadRows(string connectionString)
        {
            // Static rows take precedence: when any exist, Query is ignored even if configured.
            if (_lookupDefinition.StaticRows.Count > 0)
            {
                // Column names are the union of keys over all static rows, so a column present in
                // only one row passes validation.
                var staticColumnNames = _lookupDefinition.StaticRows
                    .SelectMany(row => row.Values.Keys)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                ValidateConfiguredColumns(staticColumnNames);

                foreach (var staticRow in _lookupDefinition.StaticRows)
                {
                    // The dictionary constructor copies the entries under a case-insensitive
                    // comparer and throws ArgumentException if a row has two keys differing only
                    // by case.
                    _rows.Add(new QueryFieldLookupRow(
                        new Dictionary<string, object?>(staticRow.Values, StringComparer.OrdinalIgnoreCase),
                        _lookupDefinition.ValueColumnName));
                }

                return;
            }

            // Reaching this point means there are no static rows, so the constructor check
            // guarantees Query is non-blank. The using declarations dispose reader, command and
            // connection in reverse order when the method ends.
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = _lookupDefinition.Query!;
            using var reader = command.ExecuteReader();

            // Column names come from the result schema, so configured columns are validated before
            // any row is read.
            var availableColumns = Enumerable.Range(0, reader.FieldCount)
                .Select(reader.GetName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            ValidateConfiguredColumns(availableColumns);

            while (reader.Read())
            {
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // DBNull becomes null; if the result has two columns whose names differ only
                    // by case, the later one overwrites the earlier in the row dictionary.
                    values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                _rows.Add(new QueryFieldLookupRow(values, _lookupDefinition.ValueColumnName));
            }
        }

        private void ValidateConfiguredColumns(HashSet<string> availableColumns)
        {
            // Checks the value column, then visible columns, then search columns; the first
            // failing group throws and lists all of its missing names.
            if (!availableColumns.Contains(_lookupDefinition.ValueColumnName))
            {
                throw new InvalidOperationException(
                    $"A lookup ValueColumnName oszlopa nem található: {_lookupDefinition.ValueColumnName}");
            }

            var missingVisibleColumns = _lookupDefinition.VisibleColumnNames
                .Where(columnName => !availableColumns.Contains(columnName))
                .ToList();
            if (missingVisibleColumns.Count > 0)
            {
                throw new InvalidOperationException(
                    $"A lookup VisibleColumnNames oszlopai hiányoznak: {string.Join(", ", missingVisibleColumns)}");
            }

            var missingSearchColumns = _searchColumns.Where(columnName => !availableColumns.Contains(columnName)).ToList();
            if (missingSearchColumns.Count > 0)
            {
                throw new InvalidOperationException(
                    $"A lookup SearchColumns oszlopai hiányoznak: {string.Join(", ", missingSearchColumns)}");
            }
        }

        private void ConfigureGridColumns()
        {
            lookupGrid.Columns.Clear();
            // Extended selection lets the grid select several rows in multi-select mode, but
            // AcceptSelection reads only the checkboxes there, not the grid selection.
            lookupGrid.SelectionMode = _isMultiSelect
                ? DataGridSelectionMode.Extended
                : DataGridSelectionMode.Single;

            if (_isMultiSelect)
            {
                // The same template serves display and editing, so the checkbox looks and binds
                // the same in both states.
                var selectionTemplate = CreateSelectionCheckBoxTemplate();
                lookupGrid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "✓",
                    CellTemplate = selectionTemplate,
                    CellEditingTemplate = selectionTemplate,
                    Width = DataGridLength.Auto
                });
            }

            for (int i = 0; i < _lookupDefinition.VisibleColumnNames.Count; i++)
            {
                var columnName = _lookupDefinition.VisibleColumnNames[i];
                // Display names are matched by position; a missing or blank entry falls back to
                // the column name. Example: visible Code and Name with display names holding only
                // one label gives that label and then Name.
                var displayName = i < _lookupDefinition.VisibleColumnDisplayNames.Count
                    && !string.IsNullOrWhiteSpace(_lookupDefinition.VisibleColumnDisplayNames[i])
                        ? _lookupDefinition.VisibleColumnDisplayNames[i]
                        : columnName;

                lookupGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = displayName,
                    Binding = new Binding($"[{columnName}]"),
                    IsReadOnly = true,
                    Width = new DataGridLength(1, DataGridLengthUnitType.Auto)
                });
            }
        }

        private static DataTemplate CreateSelectionCheckBoxTemplate()
        {
            var checkBoxFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkBoxFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            checkBoxFactory.SetValue(FocusableProperty, false);
            // TwoWay with the PropertyChanged trigger writes IsSelected back to the row on each
            // click instead of waiting for the cell edit to commit.
            checkBoxFactory.SetBinding(
                ToggleButton.IsCheckedProperty,
                new Binding(nameof(QueryFieldLookupRow.IsSelected))
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

            var template = new DataTemplate
            {
                VisualTree = checkBoxFactory
            };
            return template;
        }

        /// <summary>
        /// Blank current value or no rows selects the first row. Otherwise the value splits on
        /// commas and semicolons and is trimmed: "A; b ,C" gives A, b and C, compared ignoring
        /// case. Single mode selects and scrolls to the first matching row in load order and stops;
        /// multi mode ticks every match.
        /// </summary>
        private void PreselectCurrentValue(string? currentValue)
        {
            if (string.IsNullOrWhiteSpace(currentValue) || _rows.Count == 0)
            {
                lookupGrid.SelectedIndex = 0;
                return;
            }

            var selectedValues = currentValue
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var row in _rows)
            {
                if (!selectedValues.Contains(row.LookupValue))
                {
                    continue;
                }

                if (_isMultiSelect)
                {
                    row.IsSelected = true;
                }
                else
                {
                    lookupGrid.SelectedItem = row;
                    lookupGrid.ScrollIntoView(row);
                    return;
                }
            }

            // In multi mode nothing sets SelectedItem, so this also runs after ticking matches and
            // selects the first row.
            if (lookupGrid.SelectedItem == null && _rows.Count > 0)
            {
                lookupGrid.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Non-row items are hidden; blank search shows everything; otherwise a row stays visible
        /// if any search column's display value contains the trimmed text, ignoring case.
        /// </summary>
        private bool FilterRow(object item)
        {
            if (item is not QueryFieldLookupRow row)
            {
                return false;
            }

            var searchText = txtSearch.Text?.Trim();
            if (string.IsNullOrWhiteSpace(searchText))
            {
                return true;
            }

            return _searchColumns.Any(columnName =>
                row.GetDisplayValue(columnName).Contains(searchText, StringComparison.OrdinalIgnoreCase));
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs FilterRow over every row on each keystroke.
            _rowsView?.Refresh();
        }

        private void LookupGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // In multi mode double-click does nothing, so only the select button accepts.
            if (_isMultiSelect)
            {
                return;
            }

            AcceptSelection();
        }

        private void BtnSelect_Click(object sender, RoutedEventArgs e)
        {
            AcceptSelection();
        }

        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Ticks every loaded row, including rows the current search hides.
            foreach (var row in _rows)
            {
                row.IsSelected = true;
            }
        }

        private void BtnClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _rows)
            {
                row.IsSelected = false;
            }
        }

        private void BtnInvertSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _rows)
            {
                row.IsSelected = !row.IsSelected;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog; SelectedValueText keeps
            // its last value.
            DialogResult = false;
        }

        private void AcceptSelection()
        {
            if (_isMultiSelect)
            {
                // Collects ticked rows in load order, drops blank values and removes duplicates
                // ignoring case while keeping the first spelling: "a", "A", " " and "b" give "a,
                // b".
                var selectedValues = _rows
                    .Where(row => row.IsSelected)
                    .Select(row => row.LookupValue)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (selectedValues.Count == 0)
                {
                    MessageBox.Show("Jelöljön ki legalább egy elemet a listából!", "Nincs kiválasztás",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The ", " separator is one PreselectCurrentValue splits on, so reopening with
                // this text ticks the same rows.
                SelectedValueText = string.Join(", ", selectedValues);
                DialogResult = true;
                return;
            }

            // Single mode uses the grid's selected row, not checkboxes; a row whose value is blank
            // is rejected like no selection.
            if (lookupGrid.SelectedItem is not QueryFieldLookupRow row || string.IsNullOrWhiteSpace(row.LookupValue))
            {
                MessageBox.Show("Válasszon ki egy elemet a listából!", "Nincs kiválasztás",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SelectedValueText = row.LookupValue;
            DialogResult = true;
        }
    }
}
