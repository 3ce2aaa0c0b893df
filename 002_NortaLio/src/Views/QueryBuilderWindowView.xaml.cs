/*
 * Lets the user build filter conditions over one of four data sources (three fixed views or an
 * imported Excel table), turns them into SQL text, runs it over a read-only connection and shows
 * the rows in a Syncfusion grid with grouping and a footer of column sums. Each QueryCondition row
 * lives in `_conditions` and has its PropertyChanged wired to rebuild operators and lookup lists.
 * BuildWhereConditions, BuildSqlCondition and AppendWhereClause produce one WHERE clause, which
 * BuildQuery reuses for the limited display query, the count query and the unlimited export and
 * save queries. `_currentDataSource` must be set before `_availableFields` is rebuilt, and the
 * fields must exist before conditions can be matched to them. The same condition list also drives
 * Excel, PDF and CSV export, filter files, saved results and NAV invoice XML download.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Syncfusion.UI.Xaml.Grid;

namespace NortaLio.Views
{
    public partial class QueryBuilderWindowView : Window, IContextHelpProvider
    {
        /// <summary>
        /// Relative help path handed to DocumentationHelper.Open by both the help button and the F1
        /// key handler. It is what the IContextHelpProvider interface exposes.
        /// </summary>
        public string DocumentationPath => "lekerdezesek/query_builder/";

        /// <summary>
        /// Loaded once for the whole process. RefreshConditionTemplates filters it by the current
        /// data source each time the source or field list changes.
        /// </summary>
        private static readonly IReadOnlyList<QueryConditionTemplate> ConditionTemplates = QueryConditionTemplateDefinitions.GetTemplates();
        /// <summary>
        /// Fixed grid widths in pixels, looked up case-insensitively by column name. They win over
        /// every type-based default in GetResultColumnWidth. For example, "Transaction_ID" gets 250
        /// even though it would otherwise fall to the 140 default.
        /// </summary>
        private static readonly Dictionary<string, double> ResultColumnWidths = new(StringComparer.OrdinalIgnoreCase)
        {
            ["bizszam"] = 180,
            ["invoice_number"] = 180,
            ["original_invoice_number"] = 180,
            ["advance_original_invoice"] = 180,
            ["transaction_id"] = 250,
            ["line_description"] = 300,
            ["szoveg"] = 300,
            ["supplier_name"] = 200,
            ["customer_name"] = 200,
            ["partner_nev"] = 200,
            ["tszamla_nev"] = 180,
            ["kszamla_nev"] = 180,
            ["supplier_bank_account_number"] = 180,
            ["partner_email"] = 200,
            ["advance_payment_date"] = 150,
            ["accounting_delivery_date"] = 130,
            ["rogzitve"] = 150,
            ["line_count"] = 100,
            ["batch_index"] = 100,
            ["currency_code"] = 80,
            ["exchange_rate"] = 100,
            ["advance_exchange_rate"] = 120,
            ["vat_rate"] = 90,
            ["afakulcs"] = 90,
            ["line_number"] = 80,
        };

        /// <summary>
        /// Used for every read-only query connection in this window, the imported-table service,
        /// lookup lists, the double-click navigation helper and the NAV technical-user lookup.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// The fields offered to conditions for the current source. The Initialize methods and the
        /// imported-table handler replace the list object. Conditions hold a reference to whichever
        /// list was current when they got it.
        /// </summary>
        private List<QueryField> _availableFields = new List<QueryField>();
        /// <summary>
        /// Rows of the condition editor, bound to conditionsPanel. Their order is the order in
        /// which WHERE fragments are built and grouped.
        /// </summary>
        private ObservableCollection<QueryCondition> _conditions;
        /// <summary>
        /// Mapped to combo box indexes 0 to 3 in three places (AuditXML, NAVHeader, NAVFull,
        /// ImportedTable). These mappings must stay in step with the combo's item order.
        /// </summary>
        private DataSourceType _currentDataSource = DataSourceType.AuditXML;
        /// <summary>
        /// Caps only the grid query. The separate COUNT query still reports the full total, so the
        /// header can show 5,000 out of, say, 12,345.
        /// </summary>
        private const int ResultDisplayLimit = 5000;
        /// <summary>
        /// Set to true when a query returns rows. It goes back to false on a successful save, on an
        /// empty result, on clearing conditions and on a data source switch. While it is true,
        /// closing the window asks for confirmation.
        /// </summary>
        private bool _hasUnsavedResults;
        /// <summary>
        /// Needed by GetCurrentSourceName whenever the source is ImportedTable. A null value makes
        /// query building throw.
        /// </summary>
        private ImportedFileInfo _selectedImportedFile;
        private readonly ExcelImportService _importService = new();
        /// <summary>
        /// Grouping column names remembered across queries and filter files. The list may hold
        /// names the grid does not currently have; ApplyGrouping only applies the ones that exist
        /// as grid columns.
        /// </summary>
        private List<string> _groupedColumnNames = new();

        /// <summary>
        /// The named controls exist only after InitializeComponent, so it must run first. The
        /// QuestPDF licence is a process-wide static setting, set again on each construction before
        /// any PDF is generated. Handlers are attached before fields and templates load, and the
        /// condition panel is bound last.
        /// </summary>
        public QueryBuilderWindowView(string connectionString)
        {
            InitializeComponent();

            // QuestPDF licenc inicializálása (Community - ingyenes)
            QuestPDF.Settings.License = LicenseType.Community;

            // Kept only as text; connections are opened per operation, not held by the window.
            _connectionString = connectionString;

            // Feltételek inicializálása
            _conditions = new ObservableCollection<QueryCondition>();
            // Attached before any condition is added, so every add or remove, including those from
            // the parameter constructor, recalculates which row hides its logical operator.
            _conditions.CollectionChanged += Conditions_CollectionChanged;

            // Keyboard event handler
            PreviewKeyDown += QueryBuilderWindowView_PreviewKeyDown;
            // The handler can cancel closing while an unsaved result is on screen.
            Closing += QueryBuilderWindowView_Closing;

            // Mezők inicializálása (AuditXML alapértelmezés)
            InitializeFields();
            RefreshConditionTemplates();

            // ItemsControl binding
            conditionsPanel.ItemsSource = _conditions;
        }

        /// <summary>
        /// Does nothing unless a result is marked unsaved. The prompt warns that the result cannot
        /// be found later among saved results or used in MUS sampling.
        /// </summary>
        private void QueryBuilderWindowView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_hasUnsavedResults)
            {
                return;
            }

            MessageBoxResult result = MessageBox.Show(
                "Van olyan lekérdezési eredmény, amelyet még nem mentett el.\n\n" +
                "Ha bezárja az ablakot, ezt később nem fogja megtalálni a mentett eredmények között, " +
                "és a MUS mintavételben sem lesz elérhető.\n\n" +
                "Biztosan be szeretné zárni az ablakot?",
                "Nem mentett eredmény",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the message box, keeps the window open.
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// CollectionChanged event handler
        /// </summary>
        private void Conditions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshConditionLayoutState();
        }

        /// <summary>
        /// Only the first row hides its AND/OR selector, because GroupWhereConditions always opens
        /// the first group with the first condition and ignores its operator. After removing the
        /// first of three rows, the former second row becomes index 0 and hides its selector.
        /// </summary>
        private void RefreshConditionLayoutState()
        {
            for (int i = 0; i < _conditions.Count; i++)
            {
                // Csak a 2. feltételtől mutatjuk a logikai operátort
                _conditions[i].LogicalOperatorVisibility = i == 0
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        /// <summary>
        /// Állapotgörgő frissítése
        /// </summary>
        private void UpdateSaveProgress(string status, string detail, bool isIndeterminate = true)
        {
            // Called on the UI thread. During a save it is reached through the Progress callback,
            // which posts back to the thread that created it.
            txtSaveProgressStatus.Text = status;
            txtSaveProgressDetail.Text = detail;
            progressSaveResult.IsIndeterminate = isIndeterminate;
            saveProgressOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Állapotgörgő elrejtése
        /// </summary>
        private void HideSaveProgress()
        {
            // Resets the bar to indeterminate so the next UpdateSaveProgress call starts from the
            // default look, even though that method also sets the flag.
            progressSaveResult.IsIndeterminate = true;
            saveProgressOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Chains to the basic constructor, so fields, templates and handlers are ready before the
        /// parameters are applied. A null parameter object leaves the window in its default
        /// AuditXML state.
        /// </summary>
        public QueryBuilderWindowView(string connectionString, QueryBuilderParameters parameters)
            : this(connectionString)
        {
            if (parameters == null)
                return;

            try
            {
                // Adatforrás beállítása ha megadott
                if (parameters.DataSource.HasValue)
                {
                    // Assigned before SelectedIndex changes, so if SelectionChanged fires from
                    // that assignment, CmbDataSource_SelectionChanged finds no difference and
                    // leaves the conditions alone.
                    _currentDataSource = parameters.DataSource.Value;
                    // Same index mapping as in the source switch and filter loading; any enum
                    // value not listed selects the first item.
                    cmbDataSource.SelectedIndex = _currentDataSource switch
                    {
                        DataSourceType.AuditXML => 0,
                        DataSourceType.NAVHeader => 1,
                        DataSourceType.NAVFull => 2,
                        DataSourceType.ImportedTable => 3,
                        _ => 0
                    };
                    // Rebuilds the field list for the new source before conditions are matched
                    // against it. For ImportedTable it leaves the list empty.
                    InitializeFields(); // Mezők újratöltése

                    // Ablak címének frissítése
                    if (txtTitle != null)
                    {
                        // Only AuditXML gets its own title here; every other source gets the NAV
                        // title.
                        txtTitle.Text = _currentDataSource == DataSourceType.AuditXML
                            ? "Általános lekérdező - AuditXML"
                            : "Általános lekérdező - NAV számlák";
                    }
                }

                // Feltételek létrehozása
                if (parameters.Conditions != null && parameters.Conditions.Count > 0)
                {
                    // A parameter condition whose field name (matched case-insensitively) or
                    // operator type is not available for the source is skipped without a message.
                    foreach (var conditionParam in parameters.Conditions)
                    {
                        // Mező keresése
                        var field = _availableFields.FirstOrDefault(f =>
                            f.ColumnName.Equals(conditionParam.FieldColumnName, StringComparison.OrdinalIgnoreCase));

                        // Skipping here means AutoRun below may find fewer conditions than were
                        // passed, or none.
                        if (field == null)
                            continue;

                        // Feltétel létrehozása
                        var condition = new QueryCondition
                        {
                            AvailableFields = _availableFields
                        };

                        // PropertyChanged esemény feliratkozása
                        condition.PropertyChanged += Condition_PropertyChanged;

                        // The field is assigned before the operator list is rebuilt, because the
                        // operator list depends on the field's data type.
                        condition.SelectedField = field;
                        condition.UpdateOperatorsForField();

                        // Operátor keresése
                        var op = condition.AvailableOperators.FirstOrDefault(o =>
                            o.OperatorType == conditionParam.OperatorType);

                        // The operator is looked up in the list built for that field, so an
                        // operator the field does not support drops the whole condition.
                        if (op == null)
                            continue;

                        condition.SelectedOperator = op;
                        // A null value becomes an empty string. BuildWhereConditions later skips
                        // such rows unless the operator is a null test.
                        condition.Value = conditionParam.Value ?? "";
                        condition.LogicalOperator = conditionParam.LogicalOperator;

                        // Adding raises CollectionChanged, which updates the logical-operator
                        // visibility for this row.
                        _conditions.Add(condition);
                    }
                }

                // Lekérdezés automatikus futtatása ha be van állítva
                if (parameters.AutoRun && _conditions.Count > 0)
                {
                    // Kis késleltetés, hogy az ablak teljesen betöltődjön
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Queued at Loaded priority so the query runs once the window has finished
                        // loading and the grid and tab control can take results. It reuses the
                        // normal execute handler, including its own error messages.
                        BtnExecuteQuery_Click(this, new RoutedEventArgs());
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }
            }
            catch (Exception ex)
            {
                // Any failure while applying parameters is reported, but the window is still
                // created with whatever state was reached.
                MessageBox.Show($"Hiba a QueryBuilder inicializálása során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Mezők inicializálása (adatforrás alapján)
        /// </summary>
        private void InitializeFields()
        {
            // Clear empties the list object that existing conditions may still share through
            // AvailableFields, before the new list is assigned. For ImportedTable nothing is
            // assigned here; the fields come when a table is selected.
            _availableFields.Clear();

            // Each fixed source gets its definitions sorted for display. Templates are refreshed
            // afterwards because they are filtered by the same source.
            switch (_currentDataSource)
            {
                case DataSourceType.AuditXML:
                    InitializeAuditXmlFields();
                    break;
                case DataSourceType.NAVHeader:
                    InitializeNavHeaderFields();
                    break;
                case DataSourceType.NAVFull:
                    InitializeNavFullFields();
                    break;
                case DataSourceType.ImportedTable:
                    // Mezők betöltése a CmbImportedTable_SelectionChanged-ban történik
                    break;
            }

            RefreshConditionTemplates();
        }

        /// <summary>
        /// Mezők inicializálása - v_auditxml_teljes
        /// </summary>
        private void InitializeAuditXmlFields()
        {
            // Field definitions for the AuditXML view. Each call returns a newly sorted list.
            _availableFields = SortFieldsForDisplay(QueryFieldDefinitions.GetAuditXmlFields());
        }

        /// <summary>
        /// Mezők inicializálása - v_nav_invoice_head
        /// </summary>
        private void InitializeNavHeaderFields()
        {
            _availableFields = SortFieldsForDisplay(QueryFieldDefinitions.GetNavHeaderFields());
        }

        /// <summary>
        /// Mezők inicializálása - v_nav_invoice_teljes
        /// </summary>
        private void InitializeNavFullFields()
        {
            _availableFields = SortFieldsForDisplay(QueryFieldDefinitions.GetNavFullFields());
        }

        /// <summary>
        /// Sorts case-insensitively by the current culture. The primary key skips leading symbols,
        /// and the full display name breaks ties. For example, "* Összeg" and "Összeg" share the
        /// key "Összeg" and are then ordered by their full names.
        /// </summary>
        private static List<QueryField> SortFieldsForDisplay(IEnumerable<QueryField> fields)
        {
            return fields
                .OrderBy(field => GetFieldDisplaySortKey(field.DisplayName), StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                .ThenBy(field => field.DisplayName, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                .ToList();
        }

        /// <summary>
        /// Skips leading characters that are neither letters nor digits and trims the rest. For
        /// example, "  - Dátum" gives "Dátum". A name made only of symbols, such as "---", is
        /// returned trimmed as a whole. A null or blank name gives an empty key, which sorts first.
        /// </summary>
        private static string GetFieldDisplaySortKey(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return string.Empty;
            }

            var startIndex = 0;
            while (startIndex < displayName.Length && !char.IsLetterOrDigit(displayName[startIndex]))
            {
                startIndex++;
            }

            return startIndex < displayName.Length
                ? displayName[startIndex..].Trim()
                : displayName.Trim();
        }

        /// <summary>
        /// Feltétel hozzáadása
        /// </summary>
        private void BtnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            // CreateQueryCondition wires the change handler and lookup state before the row is
            // shown.
            var condition = CreateQueryCondition();
            _conditions.Add(condition);
            // CollectionChanged already refreshes visibility on Add; this call repeats it.
            RefreshConditionLayoutState();
        }

        private void BtnInsertConditionTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The combo holds QueryConditionTemplate items; with no selection the user is told to
            // pick one first.
            if (cmbConditionTemplate.SelectedItem is not QueryConditionTemplate template)
            {
                MessageBox.Show(
                    "Először válasszon ki egy feltételsablont!",
                    "Nincs kiválasztott sablon",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Items are produced relative to today's date, so date-based templates resolve to
            // concrete values at insert time.
            var templateItems = template.CreateItems(DateTime.Today);
            // Counts only items that found both a field and an operator, to decide whether to warn
            // at the end.
            var appliedItemCount = 0;

            // Template rows are appended after the existing conditions, not in place of them.
            foreach (var item in templateItems)
            {
                // Field names are matched case-insensitively against the current source. Items for
                // fields the source lacks are skipped one by one.
                var field = _availableFields.FirstOrDefault(f =>
                    f.ColumnName.Equals(item.FieldColumnName, StringComparison.OrdinalIgnoreCase));

                if (field == null)
                {
                    continue;
                }

                // Each item gets a fully wired condition, exactly like a manually added row.
                var condition = CreateQueryCondition();
                condition.SelectedField = field;
                condition.UpdateOperatorsForField();

                // The operator must exist in the list built for that field; otherwise the item is
                // skipped.
                var op = condition.AvailableOperators.FirstOrDefault(o => o.OperatorType == item.OperatorType);
                if (op == null)
                {
                    continue;
                }

                condition.SelectedOperator = op;
                condition.Value = item.Value ?? string.Empty;
                condition.LogicalOperator = item.LogicalOperator;
                // The operator and value are set directly, so the lookup list is refreshed
                // explicitly to match the final field and operator.
                RefreshConditionLookupState(condition);
                _conditions.Add(condition);
                appliedItemCount++;
            }

            RefreshConditionLayoutState();

            // The warning appears only when no item applied. A partly applied template inserts its
            // matching rows without a message.
            if (appliedItemCount == 0)
            {
                MessageBox.Show(
                    "A kiválasztott sablon nem alkalmazható a jelenlegi adatforrásra vagy a szükséges mezők nem érhetők el.",
                    "Sablon nem alkalmazható",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private QueryCondition CreateQueryCondition()
        {
            // The new condition shares the current `_availableFields` object rather than a copy.
            var condition = new QueryCondition
            {
                AvailableFields = _availableFields
            };

            // Subscribed before the condition is returned, so any later field or operator change
            // rebuilds operators and refreshes the lookup list.
            condition.PropertyChanged += Condition_PropertyChanged;
            // Sets up lookup state for the empty row so its flags start consistent.
            RefreshConditionLookupState(condition);

            return condition;
        }

        /// <summary>
        /// Adatforrás kiválasztás változog
        /// </summary>
        private void CmbDataSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the chosen source from the item's Tag. A missing or unknown tag maps to
            // AuditXML.
            if (cmbDataSource.SelectedItem is ComboBoxItem selectedItem)
            {
                string? tag = selectedItem.Tag?.ToString();
                var dataSourceType = tag switch
                {
                    "NAVHeader" => DataSourceType.NAVHeader,
                    "NAVFull" => DataSourceType.NAVFull,
                    "ImportedTable" => DataSourceType.ImportedTable,
                    _ => DataSourceType.AuditXML
                };

                var newDataSource = dataSourceType;

                // Selecting the current source again does nothing, which also covers the
                // SelectedIndex reset done during revert.
                if (newDataSource != _currentDataSource)
                {
                    // Ha van feltétel, kérdezzen meg
                    if (_conditions.Count > 0)
                    {
                        // Only asks when there are conditions to lose; with no conditions the
                        // switch goes ahead directly.
                        var result = MessageBox.Show(
                            "Az adatforrás váltása törli a meglévő feltételeket. Folytatja?",
                            "Megerősítés",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        // On refusal the handler detaches itself while restoring the old index, so
                        // restoring does not re-enter this method and prompt again.
                        if (result != MessageBoxResult.Yes)
                        {
                            // Visszaállítás az előző adatforrás alapján
                            cmbDataSource.SelectionChanged -= CmbDataSource_SelectionChanged;
                            cmbDataSource.SelectedIndex = _currentDataSource switch
                            {
                                DataSourceType.AuditXML => 0,
                                DataSourceType.NAVHeader => 1,
                                DataSourceType.NAVFull => 2,
                                DataSourceType.ImportedTable => 3,
                                _ => 0
                            };
                            cmbDataSource.SelectionChanged += CmbDataSource_SelectionChanged;
                            return;
                        }
                    }

                    // From here the old source's state is discarded: remembered groupings,
                    // conditions, grid rows, the count text, the imported-table choice and the
                    // unsaved flag.
                    _currentDataSource = newDataSource;
                    _groupedColumnNames.Clear();
                    // Clearing raises CollectionChanged once for the whole reset.
                    _conditions.Clear();
                    dataGridResults.ItemsSource = null;
                    txtResultCount.Text = "0 találat";
                    _selectedImportedFile = null;
                    _hasUnsavedResults = false;

                    bool isImportedTable = _currentDataSource == DataSourceType.ImportedTable;
                    // The imported-table picker is shown only for the ImportedTable source.
                    cmbImportedTable.Visibility = isImportedTable ? Visibility.Visible : Visibility.Collapsed;

                    if (isImportedTable)
                    {
                        // Not awaited. The handler continues while the list loads, and the fields
                        // arrive later through CmbImportedTable_SelectionChanged when the first
                        // table is selected.
                        LoadImportedTablesAsync();
                    }
                    else
                    {
                        // For fixed sources the field list is rebuilt immediately.
                        InitializeFields();
                    }
                    // Runs in both branches. For ImportedTable the field list is still empty at
                    // this point.
                    RefreshConditionTemplates();

                    // Ablak címének frissítése
                    if (txtTitle != null)
                    {
                        // Unlike the other title updates, this one gives each source its own
                        // title.
                        txtTitle.Text = _currentDataSource switch
                        {
                            DataSourceType.AuditXML => "Általános lekérdező - AuditXML",
                            DataSourceType.NAVHeader => "Általános lekérdező - NAV számlák (fejléc)",
                            DataSourceType.NAVFull => "Általános lekérdező - NAV számlák (tételes)",
                            DataSourceType.ImportedTable => "Általános lekérdező - Importált Excel tábla",
                            _ => "Általános lekérdező"
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Importált táblák betöltése
        /// </summary>
        private async Task LoadImportedTablesAsync()
        {
            // Fetches the imported files recorded under the current connection.
            var tables = await _importService.GetImportedFilesAsync(_connectionString);
            cmbImportedTable.ItemsSource = tables;

            // Selecting index 0 raises SelectionChanged on the table combo, which loads that
            // table's fields. An empty list leaves the fields empty and the picker unselected.
            if (tables.Count > 0)
                cmbImportedTable.SelectedIndex = 0;
        }

        /// <summary>
        /// Importált tábla kiválasztása
        /// </summary>
        private async void CmbImportedTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes that leave nothing selected, such as when ItemsSource is replaced.
            var selected = cmbImportedTable.SelectedItem as ImportedFileInfo;
            if (selected == null) return;

            // Stored before the await so query building names this table even while its fields are
            // still loading.
            _selectedImportedFile = selected;
            // Fields come from the import service by table id and table name, and are sorted like
            // the fixed sources.
            _availableFields = SortFieldsForDisplay(await _importService.GetQueryFieldsForTableAsync(selected.Id, selected.TablaNev, _connectionString));
            // Templates are refreshed against the ImportedTable source once the new fields are in
            // place.
            RefreshConditionTemplates();

            // Existing conditions are kept and pointed at the new field list; their selected
            // fields are not revalidated here.
            foreach (var condition in _conditions)
            {
                condition.AvailableFields = _availableFields;
            }
        }

        private void RefreshConditionTemplates()
        {
            // Keeps only templates whose AppliesToDataSources contains the current source, sorted
            // case-insensitively by display name.
            var templates = ConditionTemplates
                .Where(template => template.AppliesToDataSources.Contains(_currentDataSource))
                .OrderBy(template => template.DisplayName, StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true))
                .ToList();

            cmbConditionTemplate.ItemsSource = templates;
            // The first template is preselected when any exist, so the insert button works without
            // an extra click.
            cmbConditionTemplate.SelectedIndex = templates.Count > 0 ? 0 : -1;
            // The picker is disabled when the current source has no templates.
            cmbConditionTemplate.IsEnabled = templates.Count > 0;
        }

        /// <summary>
        /// Feltétel property változás
        /// </summary>
        private void Condition_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only QueryCondition senders are handled; the handler is attached only to those
            // objects.
            if (sender is not QueryCondition condition)
            {
                return;
            }

            if (e.PropertyName == nameof(QueryCondition.SelectedField))
            {
                // The operator list is rebuilt before the lookup refresh below, so that refresh
                // sees the new field's operators.
                condition.UpdateOperatorsForField();
            }

            // Changes to Value or LogicalOperator do not touch the lookup list; only field or
            // operator changes do.
            if (e.PropertyName == nameof(QueryCondition.SelectedField) ||
                e.PropertyName == nameof(QueryCondition.SelectedOperator))
            {
                RefreshConditionLookupState(condition);
            }
        }

        private void RefreshConditionLookupState(QueryCondition condition)
        {
            // Updates the condition's own lookup flags first; the next check reads
            // UseInlineLookupComboBox from them.
            condition.RefreshLookupUiState();

            // Rows without an inline combo or without a lookup definition keep an empty list, so a
            // stale list from the previous field does not stay visible.
            if (!condition.UseInlineLookupComboBox || condition.SelectedField?.LookupDefinition == null)
            {
                condition.InlineLookupItems.Clear();
                return;
            }

            try
            {
                // Replaces the whole collection instead of filling the old one.
                condition.InlineLookupItems = LoadLookupItems(condition.SelectedField.LookupDefinition);
            }
            catch (Exception ex)
            {
                // A failed load leaves an empty list and shows the error; nothing is rethrown, so
                // the caller keeps going.
                condition.InlineLookupItems.Clear();
                MessageBox.Show(
                    $"A beépített választólista betöltése nem sikerült:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds value and label pairs either from static rows in the definition or from the
        /// definition's SQL query, never both. When static rows exist the query is not run. Labels
        /// join the non-blank visible column values with " • ". For example, a row with code "27"
        /// and name "VAT 27%" and visible columns [code, name] gives "27 • VAT 27%". If every
        /// visible value is blank, the label falls back to the value.
        /// </summary>
        private ObservableCollection<QueryLookupItem> LoadLookupItems(QueryFieldLookupDefinition lookupDefinition)
        {
            var results = new ObservableCollection<QueryLookupItem>();

            if (lookupDefinition.StaticRows.Count > 0)
            {
                foreach (var row in lookupDefinition.StaticRows)
                {
                    // A static row without the value column is skipped rather than given an empty
                    // value.
                    if (!row.Values.TryGetValue(lookupDefinition.ValueColumnName, out var rawValue))
                    {
                        continue;
                    }

                    // Invariant culture keeps numeric values in dot-decimal form, such as "0.27",
                    // whatever the user's locale.
                    var itemValue = Convert.ToString(rawValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    var displayColumns = lookupDefinition.VisibleColumnNames
                        .Select(columnName => row.Values.TryGetValue(columnName, out var displayValue)
                            ? Convert.ToString(displayValue, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                            : string.Empty)
                        .Where(columnValue => !string.IsNullOrWhiteSpace(columnValue))
                        .ToList();

                    results.Add(new QueryLookupItem
                    {
                        Value = itemValue,
                        DisplayText = displayColumns.Count == 0
                            ? itemValue
                            : string.Join(" • ", displayColumns)
                    });
                }

                return results;
            }

            // Runs synchronously on the calling thread through its own read-only connection, which
            // is closed when the method returns.
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = lookupDefinition.Query;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column names are case-insensitive keys. If a query returns two columns with the
                // same name, the later one wins.
                var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Database nulls become empty strings, so blank columns drop out of the label
                    // like empty static values.
                    values[reader.GetName(i)] = reader.IsDBNull(i)
                        ? string.Empty
                        : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                }

                // Rows lacking the configured value column are skipped.
                if (!values.TryGetValue(lookupDefinition.ValueColumnName, out var rawValue))
                {
                    continue;
                }

                var itemValue = rawValue ?? string.Empty;
                var displayColumns = lookupDefinition.VisibleColumnNames
                    .Select(columnName => values.TryGetValue(columnName, out var displayValue) ? displayValue : string.Empty)
                    .Where(columnValue => !string.IsNullOrWhiteSpace(columnValue))
                    .ToList();

                results.Add(new QueryLookupItem
                {
                    Value = itemValue,
                    DisplayText = displayColumns.Count == 0
                        ? itemValue
                        : string.Join(" • ", displayColumns)
                });
            }

            return results;
        }

        private void ValueTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 is the only key that opens the lookup dialog from a value box.
            if (e.Key != Key.F2)
            {
                return;
            }

            // The TextBox's DataContext is the condition row it edits.
            if (sender is not TextBox textBox || textBox.DataContext is not QueryCondition condition)
            {
                return;
            }

            // Needs both a field with a lookup definition and a chosen operator; otherwise F2
            // passes through unhandled.
            if (condition.SelectedField?.LookupDefinition == null || condition.SelectedOperator == null)
            {
                return;
            }

            // Null tests take no value, so there is nothing to pick.
            if (condition.SelectedOperator.OperatorType == OperatorType.IsNull ||
                condition.SelectedOperator.OperatorType == OperatorType.IsNotNull)
            {
                return;
            }

            // Marked handled before the dialog opens so the TextBox does not also act on F2.
            e.Handled = true;

            try
            {
                // The dialog gets the field, operator and current value, presumably to preselect
                // entries; it returns its choice as text.
                var window = new QueryFieldLookupWindow(
                    _connectionString,
                    condition.SelectedField,
                    condition.SelectedOperator,
                    condition.Value)
                {
                    Owner = this
                };

                // The value changes only when the dialog confirms; cancelling leaves it as it was.
                if (window.ShowDialog() == true)
                {
                    condition.Value = window.SelectedValueText;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"A választólista megnyitása nem sikerült:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Feltétel törlése
        /// </summary>
        private void BtnRemoveCondition_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the condition it belongs to.
            if (sender is Button btn && btn.Tag is QueryCondition condition)
            {
                _conditions.Remove(condition);
                RefreshConditionLayoutState();
            }
        }

        /// <summary>
        /// Összes feltétel törlése
        /// </summary>
        private void BtnClearConditions_Click(object sender, RoutedEventArgs e)
        {
            // Unlike a source switch, this also removes the grid's columns and the sum footer.
            // Remembered groupings stay in `_groupedColumnNames`.
            _conditions.Clear();
            RefreshConditionLayoutState();
            dataGridResults.ItemsSource = null;
            dataGridResults.Columns.Clear();
            txtResultCount.Text = "0 találat";
            ClearAggregateSummary();
            // Nothing is left on screen to lose, so closing no longer prompts.
            _hasUnsavedResults = false;
        }

        /// <summary>
        /// Lekérdezés végrehajtása
        /// </summary>
        private void BtnExecuteQuery_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only an empty list is refused. Rows that are incomplete or lack a value are
                // dropped later by BuildWhereConditions, so a list of such rows produces a query
                // with no WHERE clause.
                if (_conditions.Count == 0)
                {
                    MessageBox.Show("Kérjük, adjon hozzá legalább egy feltételt!", "Nincs feltétel",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The grid query is capped, while the count query below has no ORDER BY or LIMIT.
                var query = BuildQuery(limit: ResultDisplayLimit);
                var countQuery = BuildQuery(isCount: true);

                // Times both queries and the row copy. The aggregate query runs after the
                // stopwatch stops, so its time is not included.
                var stopwatch = Stopwatch.StartNew();
                var results = new DataTable();
                var totalCount = 0;

                // Both the count and the data query share one read-only connection, opened for
                // this click only.
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var countCommand = connection.CreateCommand())
                    {
                        countCommand.CommandText = countQuery;
                        var countResult = countCommand.ExecuteScalar();
                        // A null or DBNull count leaves the total at 0, which later clears the sum
                        // footer.
                        if (countResult != null && countResult != DBNull.Value)
                        {
                            // Convert.ToInt32 turns the scalar into an int, whatever numeric type
                            // the provider returns.
                            totalCount = Convert.ToInt32(countResult);
                        }
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = query;

                        using var reader = command.ExecuteReader();

                        // Oszlopok létrehozása
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Columns keep the reader's CLR types, which GetResultColumnWidth and
                            // GetResultColumnFormat use for imported tables that have no field
                            // definitions.
                            results.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                        }

                        // Adatok betöltése
                        while (reader.Read())
                        {
                            var row = results.NewRow();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // DBNull is stored explicitly so typed columns accept missing
                                // values.
                                row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                            }
                            results.Rows.Add(row);
                        }
                    }
                }

                stopwatch.Stop();
                var displayedCount = results.Rows.Count;
                // Runs a third query over the same filter without the limit, so the footer sums
                // all matching rows, not just the displayed ones. Its errors end up in this
                // method's catch.
                UpdateAggregateSummary(results, totalCount);

                // Eredmények megjelenítése
                // Groupings whose columns the grid did not have yet, such as those loaded before
                // the first query, join the live ones once the new columns exist.
                var groupedColumnNames = GetCurrentGroupedColumnNames()
                    .Union(_groupedColumnNames.Where(columnName => !HasResultColumn(columnName)), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Grid columns are created before ItemsSource and before ApplyGrouping, because
                // ApplyGrouping keeps only groupings whose column names HasResultColumn finds
                // among these columns.
                ConfigureResultColumns(results);
                dataGridResults.ItemsSource = results.DefaultView;
                // The merged list becomes the remembered set used by later queries and filter
                // saves.
                _groupedColumnNames = groupedColumnNames;
                ApplyGrouping();
                // Switches to the results tab, which is tab index 1.
                mainTabControl.SelectedIndex = 1; // Váltás eredményekre

                // For example, 12,345 matches capped at 5,000 shows "5,000 / 12,345 …", while 800
                // matches shows just "800 …". N0 uses the current culture's digit grouping.
                if (totalCount > ResultDisplayLimit)
                {
                    txtResultCount.Text = $"{displayedCount:N0} / {totalCount:N0} találat megjelenítve • {stopwatch.ElapsedMilliseconds} ms";
                }
                else
                {
                    txtResultCount.Text = $"{displayedCount:N0} találat • {stopwatch.ElapsedMilliseconds} ms";
                }

                // With no rows the sum footer is hidden again and nothing counts as unsaved, even
                // if the footer was filled above.
                if (displayedCount == 0)
                {
                    ClearAggregateSummary();
                    _hasUnsavedResults = false;
                    MessageBox.Show(
                        "A lekérdezés nem adott vissza eredményt.",
                        "Nincs találat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    _hasUnsavedResults = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lekérdezési hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// SQL feltételek összeállítása
        /// </summary>
        private List<(string SqlCondition, LogicalOperatorType LogicalOperator)> BuildWhereConditions()
        {
            // Each entry keeps the logical operator chosen on its own row. GroupWhereConditions
            // later reads it as the link to the previous entry.
            var whereConditions = new List<(string SqlCondition, LogicalOperatorType LogicalOperator)>();

            foreach (var condition in _conditions)
            {
                // Rows without a field or operator contribute nothing.
                if (condition.SelectedField == null || condition.SelectedOperator == null)
                    continue;

                // NULL/NOT NULL operátorokhoz nem kell érték
                if (condition.SelectedOperator.OperatorType != OperatorType.IsNull &&
                    condition.SelectedOperator.OperatorType != OperatorType.IsNotNull)
                {
                    // A blank value means "no filter" for value operators, so the row is dropped
                    // rather than compared with an empty string.
                    if (string.IsNullOrWhiteSpace(condition.Value))
                        continue;
                }

                // A single field may expand to several columns, joined inside one fragment.
                var sqlCondition = BuildSqlCondition(
                    condition.SelectedField,
                    condition.SelectedOperator.OperatorType,
                    condition.Value);

                // An empty fragment, for example from an operator with no SQL form, is dropped.
                if (!string.IsNullOrEmpty(sqlCondition))
                {
                    whereConditions.Add((sqlCondition, condition.LogicalOperator));
                }
            }

            return whereConditions;
        }

        /// <summary>
        /// A field can stand for several columns (EffectiveConditionColumnNames). Positive tests
        /// match if any column matches (OR); negated tests and IsNull require every column to agree
        /// (AND). For example, Contains "x" over columns a and b gives "(LOWER(a) LIKE LOWER('%x%')
        /// OR LOWER(b) LIKE LOWER('%x%'))". One fragment is returned without brackets, and none
        /// gives an empty string.
        /// </summary>
        private string BuildSqlCondition(QueryField field, OperatorType operatorType, string value)
        {
            var columnConditions = field.EffectiveConditionColumnNames
                .Select(columnName => BuildSingleColumnSqlCondition(columnName, field.DataType, operatorType, value))
                .Where(condition => !string.IsNullOrWhiteSpace(condition))
                .ToList();

            if (columnConditions.Count == 0)
            {
                return string.Empty;
            }

            if (columnConditions.Count == 1)
            {
                return columnConditions[0];
            }

            // UsesAndAcrossConditionColumns decides the joiner. IsNotNull stays with OR, so any
            // non-empty column satisfies it.
            var joinOperator = UsesAndAcrossConditionColumns(operatorType) ? " AND " : " OR ";
            return $"({string.Join(joinOperator, columnConditions)})";
        }

        /// <summary>
        /// Writes the column name straight into the SQL text and formats the value through
        /// FormatValue. String equality and all LIKE forms compare lower-cased on both sides, so
        /// matching ignores case. StartsWith, EndsWith and Contains add '%' and always quote the
        /// pattern as a string, even for numeric fields. Only single quotes are escaped, so '%' and
        /// '_' typed by the user keep their LIKE meaning. For strings, IsNull also matches blank or
        /// whitespace-only text, so '   ' counts as null. An unlisted operator yields an empty
        /// string, which BuildSqlCondition drops.
        /// </summary>
        private string BuildSingleColumnSqlCondition(string fieldName, FieldDataType dataType, OperatorType operatorType, string value)
        {
            return operatorType switch
            {
                OperatorType.Equals =>
                    dataType == FieldDataType.String
                        ? $"LOWER({fieldName}) = LOWER({FormatValue(value, dataType)})"
                        : $"{fieldName} = {FormatValue(value, dataType)}",

                OperatorType.NotEquals =>
                    dataType == FieldDataType.String
                        ? $"LOWER({fieldName}) != LOWER({FormatValue(value, dataType)})"
                        : $"{fieldName} != {FormatValue(value, dataType)}",

                OperatorType.LessThan =>
                    $"{fieldName} < {FormatValue(value, dataType)}",

                OperatorType.LessOrEqual =>
                    $"{fieldName} <= {FormatValue(value, dataType)}",

                OperatorType.GreaterThan =>
                    $"{fieldName} > {FormatValue(value, dataType)}",

                OperatorType.GreaterOrEqual =>
                    $"{fieldName} >= {FormatValue(value, dataType)}",

                OperatorType.Like =>
                    $"LOWER({fieldName}) LIKE LOWER({FormatValue(value, dataType)})",

                OperatorType.NotLike =>
                    $"LOWER({fieldName}) NOT LIKE LOWER({FormatValue(value, dataType)})",

                OperatorType.StartsWith =>
                    $"LOWER({fieldName}) LIKE LOWER({FormatValue(value + "%", FieldDataType.String)})",

                OperatorType.EndsWith =>
                    $"LOWER({fieldName}) LIKE LOWER({FormatValue("%" + value, FieldDataType.String)})",

                OperatorType.Contains =>
                    $"LOWER({fieldName}) LIKE LOWER({FormatValue("%" + value + "%", FieldDataType.String)})",

                OperatorType.IsNull =>
                    dataType == FieldDataType.String
                        ? $"TRIM(COALESCE({fieldName}, '')) = ''"
                        : $"{fieldName} IS NULL",

                OperatorType.IsNotNull =>
                    dataType == FieldDataType.String
                        ? $"TRIM(COALESCE({fieldName}, '')) <> ''"
                        : $"{fieldName} IS NOT NULL",

                OperatorType.In =>
                    $"{fieldName} IN ({FormatInValues(value, dataType)})",

                OperatorType.NotIn =>
                    $"{fieldName} NOT IN ({FormatInValues(value, dataType)})",

                _ => string.Empty
            };
        }

        private static bool UsesAndAcrossConditionColumns(OperatorType operatorType)
        {
            // True for operators meant to hold on every column at once: not equal, not like, not
            // in, and empty.
            return operatorType switch
            {
                OperatorType.NotEquals => true,
                OperatorType.NotLike => true,
                OperatorType.NotIn => true,
                OperatorType.IsNull => true,
                _ => false
            };
        }

        private string GetCurrentSourceName()
        {
            // Fixed sources map to view names. An imported table's name is wrapped in double
            // quotes as a quoted identifier. With no table chosen the method throws, and the
            // calling click handlers report that in their catch blocks.
            return _currentDataSource switch
            {
                DataSourceType.AuditXML => "v_auditxml_teljes",
                DataSourceType.NAVHeader => "v_nav_invoice_head",
                DataSourceType.NAVFull => "v_nav_invoice_teljes",
                DataSourceType.ImportedTable => $"\"{_selectedImportedFile?.TablaNev ?? throw new InvalidOperationException("Nincs kiválasztva importált tábla.")}\"",
                _ => "v_auditxml_teljes"
            };
        }

        private static void AppendWhereClause(StringBuilder sql, List<(string SqlCondition, LogicalOperatorType LogicalOperator)> whereConditions)
        {
            // No usable condition means no WHERE clause, so the query covers the whole source.
            if (whereConditions.Count == 0)
            {
                return;
            }

            // See GroupWhereConditions: runs of OR-linked conditions become bracketed groups, and
            // the groups are joined with AND.
            var groupedConditions = GroupWhereConditions(whereConditions);
            sql.AppendLine("WHERE");
            sql.Append("    ");
            // The first group sits on the WHERE line; each later group goes on its own line
            // prefixed with AND.
            sql.Append(FormatConditionGroup(groupedConditions[0]));

            for (int i = 1; i < groupedConditions.Count; i++)
            {
                sql.AppendLine();
                sql.Append("    AND ");
                sql.Append(FormatConditionGroup(groupedConditions[i]));
            }

            sql.AppendLine();
        }

        private static List<List<string>> GroupWhereConditions(List<(string SqlCondition, LogicalOperatorType LogicalOperator)> whereConditions)
        {
            // Splits the list wherever a condition is linked by And; Or links stay in the current
            // group. For A, B(And), C(Or), D(And) the groups are [A], [B, C], [D], which print as
            // A AND (B OR C) AND D. OR therefore binds tighter here than it does in plain SQL.
            var groups = new List<List<string>>();
            var currentGroup = new List<string>();

            foreach (var (sqlCondition, logicalOperator) in whereConditions)
            {
                // The first condition always opens a group, so its own logical operator is never
                // read.
                if (currentGroup.Count == 0)
                {
                    currentGroup.Add(sqlCondition);
                    continue;
                }

                if (logicalOperator == LogicalOperatorType.Or)
                {
                    currentGroup.Add(sqlCondition);
                    continue;
                }

                // An And link closes the current group and starts a new one with this condition.
                groups.Add(currentGroup);
                currentGroup = new List<string> { sqlCondition };
            }

            // Flushes the last open group; with an empty input the result is an empty list.
            if (currentGroup.Count > 0)
            {
                groups.Add(currentGroup);
            }

            return groups;
        }

        private static string FormatConditionGroup(List<string> conditionGroup)
        {
            // A single condition needs no brackets; two or more are wrapped so their ORs stay
            // together inside the surrounding ANDs.
            return conditionGroup.Count == 1
                ? conditionGroup[0]
                : $"({string.Join(" OR ", conditionGroup)})";
        }

        /// <summary>
        /// SQL lekérdezés összeállítása
        /// </summary>
        private string BuildQuery(bool isCount = false, int? limit = null)
        {
            // Rebuilt from the current rows on every call, so the count, display and export
            // queries all use the same filter.
            var whereConditions = BuildWhereConditions();
            var sql = new StringBuilder();

            // The count variant leaves out ORDER BY and LIMIT, which would not change its single
            // result.
            if (isCount)
            {
                sql.AppendLine("SELECT COUNT(*)");
            }
            else
            {
                sql.AppendLine("SELECT *");
            }

            // GetCurrentSourceName throws for ImportedTable without a chosen table, before any SQL
            // runs.
            sql.AppendLine($"FROM {GetCurrentSourceName()}");

            AppendWhereClause(sql, whereConditions);

            // Rendezés (csak nem-count esetén)
            if (!isCount)
            {
                // AuditXML sorts by document date, then document number, newest first. Both NAV
                // views sort by issue date, then invoice number. Imported tables keep the
                // database's order.
                if (_currentDataSource == DataSourceType.AuditXML)
                {
                    sql.AppendLine("ORDER BY biz_datum DESC, bizszam DESC");
                }
                else if (_currentDataSource != DataSourceType.ImportedTable)
                {
                    sql.AppendLine("ORDER BY issue_date DESC, invoice_number DESC");
                }
            }

            // Limit (csak nem-count esetén)
            if (!isCount && limit.HasValue)
            {
                // Only the grid passes a limit; export and save callers get every matching row.
                sql.AppendLine($"LIMIT {limit.Value}");
            }

            return sql.ToString();
        }

        private List<QueryField> GetAggregateFields(DataTable results)
        {
            // Case-insensitive set of the result's column names, used to keep only fields that
            // actually came back.
            var resultColumns = results.Columns
                .Cast<DataColumn>()
                .Select(column => column.ColumnName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Keeps fields marked for summing whose column is in the result. Duplicates by column
            // name collapse to the first definition. For imported tables the candidates are the
            // imported fields.
            return _availableFields
                .Where(field => resultColumns.Contains(field.ColumnName)
                    && field.AggregateMode == AggregateMode.Sum)
                .GroupBy(field => field.ColumnName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        private string BuildAggregateQuery(IReadOnlyList<QueryField> aggregateFields)
        {
            // Uses the same WHERE clause as the display query but no LIMIT, so the sums cover
            // every match.
            var whereConditions = BuildWhereConditions();
            var sql = new StringBuilder();

            sql.AppendLine("SELECT");
            for (var i = 0; i < aggregateFields.Count; i++)
            {
                // A comma after every SELECT item except the last.
                var suffix = i < aggregateFields.Count - 1 ? "," : string.Empty;
                // Each value is cast to DECIMAL(38, 6) before summing, and a null sum (no rows or
                // only nulls) becomes 0. The aliases sum_0, sum_1 and so on follow list order, and
                // UpdateAggregateSummary reads them back by position.
                sql.AppendLine($"    COALESCE(SUM(CAST({aggregateFields[i].ColumnName} AS DECIMAL(38, 6))), 0) AS sum_{i}{suffix}");
            }

            sql.AppendLine($"FROM {GetCurrentSourceName()}");

            AppendWhereClause(sql, whereConditions);

            return sql.ToString();
        }

        private static bool IsHiddenTechnicalColumn(string propertyName)
        {
            // Exact, case-sensitive names. These columns stay in the DataTable and in exports;
            // only the grid leaves them out.
            return propertyName == "id"
                || propertyName == "bizid"
                || propertyName == "invoice_line_id"
                || propertyName == "line_id";
        }

        private void UpdateAggregateSummary(DataTable results, int totalCount)
        {
            // Nothing to sum when the count was zero or the result has no columns.
            if (totalCount <= 0 || results.Columns.Count == 0)
            {
                ClearAggregateSummary();
                return;
            }

            // Without summable columns the footer is hidden instead of being left with old text.
            var aggregateFields = GetAggregateFields(results);
            if (aggregateFields.Count == 0)
            {
                ClearAggregateSummary();
                return;
            }

            // A separate synchronous query on its own connection, run on the UI thread.
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = BuildAggregateQuery(aggregateFields);

            using var reader = command.ExecuteReader();
            // An aggregate query normally returns one row; if none comes back the footer is
            // hidden.
            if (!reader.Read())
            {
                ClearAggregateSummary();
                return;
            }

            var summaryParts = new List<string>();
            for (var i = 0; i < aggregateFields.Count; i++)
            {
                // Read by ordinal in the same order as aggregateFields; DBNull counts as 0.
                var sumValue = reader.IsDBNull(i)
                    ? 0m
                    : Convert.ToDecimal(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                // The export header name is preferred, with the display name as a fallback.
                var headerText = aggregateFields[i].ExcelFieldName;
                if (string.IsNullOrWhiteSpace(headerText))
                {
                    headerText = aggregateFields[i].DisplayName;
                }

                // Two decimals in the current culture, such as "Net amount: 1,234.50" under an
                // English culture.
                summaryParts.Add($"{headerText}: {sumValue:N2}");
            }

            // The label says the totals cover the full filter, not just the rows on screen.
            txtAggregateSummary.Text = "Σ Összesen (teljes szűrés)  •  " + string.Join("  •  ", summaryParts);
            summaryFooter.Visibility = Visibility.Visible;
        }

        private void ClearAggregateSummary()
        {
            // Hides the footer together with its text.
            txtAggregateSummary.Text = string.Empty;
            summaryFooter.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Érték formázása SQL-hez
        /// </summary>
        private string FormatValue(string value, FieldDataType dataType)
        {
            // Turns user text into an SQL literal by data type. Strings are quoted with inner
            // quotes doubled, so O'Brien becomes 'O''Brien'. Integers that parse as long are
            // written bare, and anything else is quoted. Decimals have commas turned into dots:
            // "1234,5" is written as 1234.5, while "1.234,5" becomes "1.234.5", fails to parse and
            // is quoted as '1.234,5'. Dates and timestamps are quoted as typed, with no parsing or
            // reformatting.
            return dataType switch
            {
                FieldDataType.String => $"'{value.Replace("'", "''")}'",
                FieldDataType.Integer => long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? value
                    : QuoteSqlLiteral(value),
                FieldDataType.Decimal => decimal.TryParse(value.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                    ? value.Replace(",", ".") // DuckDB pont használ
                    : QuoteSqlLiteral(value),
                FieldDataType.Date => QuoteSqlLiteral(value), // DATE literál
                FieldDataType.Timestamp => QuoteSqlLiteral(value), // TIMESTAMP literál
                _ => QuoteSqlLiteral(value)
            };
        }

        private static string QuoteSqlLiteral(string value)
        {
            // Doubles every single quote so the text cannot end the literal early.
            return $"'{value.Replace("'", "''")}'";
        }

        private string FormatInValues(string value, FieldDataType dataType)
        {
            // Splits on commas and semicolons alike and drops blank pieces, then formats each
            // piece by data type. "A; b ,,C" on a string field gives 'A', 'b', 'C'. Because comma
            // is always a separator, "1,5" on a decimal field gives two values, 1 and 5.
            var values = value
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => FormatValue(v, dataType));

            return string.Join(", ", values);
        }

        /// <summary>
        /// Excel export
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Export needs at least one condition row; it does not check whether a query has been
            // run.
            try
            {
                if (_conditions.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat. Először futtasson le egy lekérdezést!", "Nincs adat",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Oszlop választó megnyitása
                var availableColumns = new ObservableCollection<PdfColumnItem>();

                // Összeállitjuk a fieldColumnName → ExcelFieldName mapping-ot
                var neededColumns = new Dictionary<string, string>();
                // Maps column names to export headers. Keys are case-sensitive, and a repeated
                // column name keeps the last definition.
                foreach (var field in _availableFields)
                {
                    neededColumns[field.ColumnName] = field.ExcelFieldName;
                }

                // Queryből lekérjük a valós oszlopokat
                string queryWithoutLimit = BuildQuery();
                // The unlimited query is opened only to read its column names; no rows are read
                // here.
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = queryWithoutLimit;
                        using (var reader = command.ExecuteReader())
                        {
                            // Every column starts selected in its query order. Columns without a
                            // field definition keep their technical name as the header.
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                string displayName = neededColumns.ContainsKey(columnName)
                                    ? neededColumns[columnName]
                                    : columnName;

                                availableColumns.Add(new PdfColumnItem
                                {
                                    TechnicalName = columnName,
                                    DisplayName = displayName,
                                    IsSelected = true,
                                    Order = i
                                });
                            }
                        }
                    }
                }

                // The same column picker dialog serves Excel and PDF export.
                var columnSelector = new PdfColumnSelectorDialog(availableColumns)
                {
                    Owner = this
                };

                // Closing or cancelling the picker ends the export quietly.
                if (columnSelector.ShowDialog() != true)
                {
                    return;
                }

                var selectedColumns = columnSelector.SelectedColumns.ToList();

                // An empty selection gets a warning instead of an empty sheet.
                if (selectedColumns.Count == 0)
                {
                    MessageBox.Show("Legalább egy oszlopot ki kell választani!", "Nincs kiválasztott oszlop",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Overwrite prompting is turned off in the dialog.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"Lekérdezés_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése",
                    OverwritePrompt = false
                };

                if (saveDialog.ShowDialog() != true)
                {
                    return;
                }

                string filePath = saveDialog.FileName;

                // Export info sorok előkészítése
                var exportInfoLines = BuildExportInfoLines();

                // Excel export a streaming módszerrel
                var selectedColumnNames = new Dictionary<string, string>();
                // Technical name to header for just the chosen columns; ExcelExportService also
                // gets the chosen names in order.
                foreach (var col in selectedColumns)
                {
                    selectedColumnNames[col.TechnicalName] = col.DisplayName;
                }

                // Queryből adatok beolvasása és exportálása
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = queryWithoutLimit;
                        using (var reader = command.ExecuteReader())
                        {
                            // The query runs a second time, and its reader is handed straight to
                            // the export service, which writes rows as it reads them, so the
                            // export is not capped at the grid limit.
                            ExcelExportService.ExportDataReader(
                                this,
                                reader,
                                filePath,
                                "Általános lekérdező - Eredmények",
                                GetCurrentDataSourceText() + " egyedi feltételek alapján",
                                exportInfoLines,
                                selectedColumnNames,
                                selectedColumns.Select(c => c.TechnicalName).ToList(),
                                "Adatok");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Clears any override cursor so the pointer does not stay in its wait state after
                // a failure.
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba történt az Excel export során:\n\n{ex.Message}", "Hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private List<string> BuildExportInfoLines()
        {
            // Plain-text lines describing the filter, shared by the Excel export.
            var infoLines = new List<string>();

            // With no rows nothing is written, not even the heading.
            if (_conditions.Count == 0)
                return infoLines;

            infoLines.Add("Feltételek:");
            foreach (var condition in _conditions)
            {
                if (condition.SelectedField != null && condition.SelectedOperator != null)
                {
                    string conditionText = $"  • {condition.SelectedField.DisplayName} {condition.SelectedOperator.DisplayName}";

                    // Each listed row shows field and operator, plus the value in quotes unless
                    // the operator is a null test. Rows that BuildWhereConditions skips for a
                    // blank value are still listed here.
                    if (!string.IsNullOrWhiteSpace(condition.Value))
                    {
                        if (condition.SelectedOperator.OperatorType != OperatorType.IsNull &&
                            condition.SelectedOperator.OperatorType != OperatorType.IsNotNull)
                        {
                            conditionText += $" '{condition.Value}'";
                        }
                    }

                    infoLines.Add(conditionText);
                }
            }

            return infoLines;
        }

        private string GetCurrentDataSourceText()
        {
            // Human-readable source names for export titles. The imported variant appends the
            // table name, which is empty when no table is chosen.
            return _currentDataSource switch
            {
                DataSourceType.AuditXML => "AuditXML adatok",
                DataSourceType.NAVHeader => "NAV számla adatok (fejléc)",
                DataSourceType.NAVFull => "NAV számla adatok (tételes)",
                DataSourceType.ImportedTable => "Importált Excel tábla: " + _selectedImportedFile?.TablaNev,
                _ => "Lekérdezés adatok"
            };
        }

        /// <summary>
        /// PDF export - teljes eredmény
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same precondition as the Excel export: at least one condition row.
                if (_conditions.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat. Először állítson be feltételeket!",
                        "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Oszlop választó megnyitása
                var availableColumns = new ObservableCollection<PdfColumnItem>();

                // Összeállitjuk a fieldColumnName → ExcelFieldName mapping-ot
                var neededColumns = new Dictionary<string, string>();
                // Built exactly as in the Excel export; see there for header fallback and
                // duplicate handling.
                foreach (var field in _availableFields)
                {
                    neededColumns[field.ColumnName] = field.ExcelFieldName;
                }

                // Queryből lekérjük a valós oszlopokat
                string queryWithoutLimit = BuildQuery();
                // A first run of the unlimited query to list its columns for the picker.
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = queryWithoutLimit;
                        using (var reader = command.ExecuteReader())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string columnName = reader.GetName(i);
                                string displayName = neededColumns.ContainsKey(columnName)
                                    ? neededColumns[columnName]
                                    : columnName;

                                availableColumns.Add(new PdfColumnItem
                                {
                                    TechnicalName = columnName,
                                    DisplayName = displayName,
                                    IsSelected = true,
                                    Order = i
                                });
                            }
                        }
                    }
                }

                var columnSelector = new PdfColumnSelectorDialog(availableColumns)
                {
                    Owner = this
                };

                if (columnSelector.ShowDialog() != true)
                {
                    return; // Megszakították
                }

                var selectedColumns = columnSelector.SelectedColumns.ToList();

                if (selectedColumns.Count == 0)
                {
                    MessageBox.Show("Legalább egy oszlopot ki kell választani!", "Nincs kiválasztott oszlop",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Mentési hely kérdése
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Lekérdezés_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                if (saveDialog.ShowDialog() != true)
                {
                    return;
                }

                // A wait cursor stays on during the row load and PDF rendering, and is reset on
                // success and in the catch block.
                Mouse.OverrideCursor = Cursors.Wait;
                var stopwatch = Stopwatch.StartNew();

                // Verzióinformáció
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
                // The same text feeds the subtitle on every page.
                var dataSourceText = GetCurrentDataSourceText();

                // Oszlopnevek
                var columnNames = selectedColumns.Select(c => c.DisplayName).ToList();
                // Kept in the same order as columnNames, so index i pairs a technical name with
                // its header.
                var techColumnNames = selectedColumns.Select(c => c.TechnicalName).ToList();

                // Adatok beolvasása
                var exportData = new List<Dictionary<string, object?>>();

                // The second run reads every matching row into memory before rendering starts.
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = queryWithoutLimit;
                        using (var reader = command.ExecuteReader())
                        {
                            // Maps result column names to ordinals so selected columns can be read
                            // by name in any order.
                            var columnIndexes = new Dictionary<string, int>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                columnIndexes[reader.GetName(i)] = i;
                            }

                            while (reader.Read())
                            {
                                var row = new Dictionary<string, object?>();
                                // Rows are keyed by header text, and cells are later looked up by
                                // that same text.
                                for (int i = 0; i < selectedColumns.Count; i++)
                                {
                                    string techName = techColumnNames[i];
                                    string displayName = columnNames[i];

                                    // A selected column missing from the reader is left out of the
                                    // row dictionary.
                                    if (columnIndexes.ContainsKey(techName))
                                    {
                                        int colIdx = columnIndexes[techName];
                                        // Database nulls become C# null, which prints as an empty
                                        // cell.
                                        row[displayName] = reader.IsDBNull(colIdx) ? null : reader.GetValue(colIdx);
                                    }
                                }

                                // The whole result is held in memory as dictionaries until
                                // GeneratePdf finishes.
                                exportData.Add(row);
                            }
                        }
                    }
                }

                // PDF generálás QuestPDF-fel
                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    // One page template repeats the header and footer on every A4 landscape page
                    // that the table spans.
                    container.Page(page =>
                    {
                        // Oldal beállítások
                        page.Size(PageSizes.A4.Landscape());
                        // 30-point margins and an 8-point Arial default; the table cells use 7
                        // points.
                        page.Margin(30);
                        // Sets the base text style that every text element inherits unless it
                        // overrides size or font.
                        page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Arial"));

                        // Header - Cím, cégadatok és feltételek
                        page.Header().Column(column =>
                        {
                            // Title and subtitle on the left, company info and export time on the
                            // right.
                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Column(titleColumn =>
                                {
                                    titleColumn.Item().Text("Általános lekérdező - Eredmények")
                                        .FontSize(18)
                                        .Bold()
                                        .FontColor("#7C3AED");

                                    titleColumn.Item().PaddingTop(2).Text($"{dataSourceText} egyedi feltételek alapján")
                                        .FontSize(9)
                                        .FontColor(Colors.Grey.Darken2);
                                });

                                row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                                {
                                    // Company name and tax number appear only when a company is
                                    // open.
                                    if (AppSettings.Instance.OpenCompanyInfo != null)
                                    {
                                        infoColumn.Item().AlignRight().Text(AppSettings.Instance.OpenCompanyInfo.Cegnev)
                                            .FontSize(10)
                                            .Bold()
                                            .FontColor(Colors.Grey.Darken3);

                                        infoColumn.Item().AlignRight().Text("Adószám: " + AppSettings.Instance.OpenCompanyInfo.Adoszam)
                                            .FontSize(8)
                                            .FontColor(Colors.Grey.Darken1);
                                    }

                                    infoColumn.Item().PaddingTop(2).AlignRight().Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(7)
                                        .FontColor(Colors.Grey.Medium);
                                });
                            });

                            // Repeats the condition list in the page header, formatted like
                            // BuildExportInfoLines.
                            if (_conditions.Count > 0)
                            {
                                column.Item().PaddingTop(5).Column(condColumn =>
                                {
                                    condColumn.Item()
                                            .Text("Feltételek:")
                                            .FontSize(8)
                                            .Bold()
                                            .FontColor(Colors.Grey.Darken2);

                                    foreach (var condition in _conditions)
                                    {
                                        if (condition.SelectedField != null && condition.SelectedOperator != null)
                                        {
                                            string conditionText = $"  • {condition.SelectedField.DisplayName} {condition.SelectedOperator.DisplayName}";

                                            if (!string.IsNullOrWhiteSpace(condition.Value))
                                            {
                                                if (condition.SelectedOperator.OperatorType != OperatorType.IsNull &&
                                                    condition.SelectedOperator.OperatorType != OperatorType.IsNotNull)
                                                {
                                                    conditionText += $" '{condition.Value}'";
                                                }
                                            }

                                            condColumn.Item()
                                                .Text(conditionText)
                                                .FontSize(7)
                                                .FontColor(Colors.Grey.Darken1);
                                        }
                                    }
                                });
                            }

                            // A violet rule separates the header from the table.
                            column.Item().PaddingTop(8).PaddingBottom(4).LineHorizontal(1).LineColor("#7C3AED");
                        });

                        // Content - Adattábla
                        page.Content().PaddingTop(8).Column(column =>
                        {
                            // The table takes its column count from the chosen headers.
                            column.Item().Table(table =>
                            {
                                // Oszlopok definíciója
                                table.ColumnsDefinition(columns =>
                                {
                                    // Widths are relative and are picked by substrings of the
                                    // header text: text columns get 4, amount and base columns
                                    // 1.8, partner columns 2.5, and date and other columns 1.5.
                                    // The checks run in order, so a header matching several rules
                                    // takes the first.
                                    foreach (var columnName in columnNames)
                                    {
                                        if (columnName.Contains("Szöveg"))
                                        {
                                            columns.RelativeColumn(4);
                                        }
                                        else if (columnName.Contains("Összeg") || columnName.Contains("alap"))
                                        {
                                            columns.RelativeColumn(1.8f);
                                        }
                                        else if (columnName.Contains("dátum"))
                                        {
                                            columns.RelativeColumn(1.5f);
                                        }
                                        else if (columnName.Contains("Partner"))
                                        {
                                            columns.RelativeColumn(2.5f);
                                        }
                                        else
                                        {
                                            columns.RelativeColumn(1.5f);
                                        }
                                    }
                                });

                                // Header
                                table.Header(header =>
                                {
                                    // Column header cells repeat on each page because they are
                                    // declared in the table header.
                                    foreach (var columnName in columnNames)
                                    {
                                        header.Cell().Element(container =>
                                            container
                                                .BorderBottom(2)
                                                .BorderColor("#7C3AED")
                                                .PaddingVertical(5)
                                                .PaddingHorizontal(3)
                                        ).Text(columnName)
                                            .FontSize(7)
                                            .SemiBold();
                                    }
                                });

                                // Adatok
                                foreach (var row in exportData)
                                {
                                    // Cells are added row by row in header order; QuestPDF fills
                                    // the columns left to right.
                                    foreach (var columnName in columnNames)
                                    {
                                        // The row was filled by header text above, so the lookup
                                        // uses the same key.
                                        object? value = row[columnName];
                                        string displayValue = "";

                                        // DateTime shows only the date, decimals get two decimal
                                        // places in the current culture, and anything else uses
                                        // ToString.
                                        if (value != null)
                                        {
                                            if (value is DateTime dtValue)
                                            {
                                                displayValue = dtValue.ToString("yyyy-MM-dd");
                                            }
                                            else if (value is decimal decValue)
                                            {
                                                displayValue = decValue.ToString("N2");
                                            }
                                            else
                                            {
                                                displayValue = value.ToString() ?? "";
                                            }
                                        }

                                        // Amount, base and currency columns are right-aligned,
                                        // chosen by the same kind of header substring test.
                                        if (columnName.Contains("Összeg") || columnName.Contains("alap") || columnName.Contains("Deviza"))
                                        {
                                            table.Cell()
                                                .BorderBottom(0.5f)
                                                .BorderColor(Colors.Grey.Lighten3)
                                                .PaddingVertical(3)
                                                .PaddingHorizontal(3)
                                                .AlignRight()
                                                .Text(displayValue)
                                                .FontSize(7);
                                        }
                                        else
                                        {
                                            table.Cell()
                                                .BorderBottom(0.5f)
                                                .BorderColor(Colors.Grey.Lighten3)
                                                .PaddingVertical(3)
                                                .PaddingHorizontal(3)
                                                .Text(displayValue)
                                                .FontSize(7);
                                        }
                                    }
                                }

                                // Összesítő sor
                                table.Cell()
                                    .ColumnSpan((uint)columnNames.Count)
                                    .Background("#7C3AED")
                                    .PaddingVertical(8)
                                    .PaddingHorizontal(8)
                                    .Text($"Sorok száma: {exportData.Count:N0}")
                                    .FontSize(9)
                                    .Bold()
                                    .FontColor(Colors.White);
                            });
                        });

                        // Footer
                        page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2).PaddingTop(8).Row(row =>
                        {
                            // The left footer shows the assembly version as major.minor.build, or
                            // "1.0.0" when no version is set.
                            row.RelativeItem().AlignLeft()
                                .Text($"Business Data Wizard v{version} • Általános lekérdező")
                                .FontSize(7)
                                .FontColor(Colors.Grey.Medium);

                            // Page numbers are filled in by QuestPDF while laying out, as "page N
                            // / total".
                            row.RelativeItem().AlignCenter()
                                .Text(x =>
                                {
                                    x.Span("Oldal ");
                                    x.CurrentPageNumber();
                                    x.Span(" / ");
                                    x.TotalPages();
                                });

                            row.RelativeItem().AlignRight()
                                .Text($"{DateTime.Now:yyyy. MM. dd.}")
                                .FontSize(7)
                                .FontColor(Colors.Grey.Medium);
                        });
                    });
                });

                // Layout and file writing happen here, synchronously on the UI thread.
                document.GeneratePdf(saveDialog.FileName);
                stopwatch.Stop();

                // The cursor is reset before the message box so the user is not shown a wait
                // cursor while answering.
                Mouse.OverrideCursor = null;

                var result = MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\n" +
                    $"Fájl: {saveDialog.FileName}\n" +
                    $"Exportált sorok: {exportData.Count:N0}\n" +
                    $"Időtartam: {stopwatch.ElapsedMilliseconds} ms\n\n" +
                    $"Szeretné megnyitni a fájlt?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                // Opening the file uses the shell so the default PDF viewer handles it. A failure
                // there is only a warning, because the file is already written.
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}",
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Resets the cursor that may have been set before the failure.
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba történt a PDF export során:\n\n{ex.Message}", "Hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// CSV export
        /// </summary>
        private void BtnExportCSV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same precondition as the other exports: at least one condition row.
                if (_conditions.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat. Először futtasson le egy lekérdezést!", "Nincs adat",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Filter = "CSV fájlok (*.csv)|*.csv|Minden fájl (*.*)|*.*",
                    Title = "CSV export mentése",
                    FileName = $"lekerdezes_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };

                // Nothing happens when the save dialog is cancelled.
                if (saveDialog.ShowDialog() == true)
                {
                    // The wait cursor is cleared in the success path and in the inner catch.
                    Mouse.OverrideCursor = Cursors.Wait;
                    var stopwatch = Stopwatch.StartNew();
                    int recordCount = 0;

                    try
                    {
                        // Unlimited query; rows are streamed to the file as they are read, not
                        // buffered.
                        string query = BuildQuery();

                        // FileMode.Create overwrites an existing file, and FileShare.None keeps
                        // others from opening it during the write.
                        using var output = new FileStream(saveDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
                        // Encoding.UTF8 makes StreamWriter write a byte-order mark at the start of
                        // the file.
                        using var writer = new StreamWriter(output, Encoding.UTF8);
                        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);
                        using var command = connection.CreateCommand();
                        command.CommandText = query;

                        using var reader = command.ExecuteReader();

                        // Oszlop fejlécek
                        var columns = new List<string>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            columns.Add(reader.GetName(i));
                        }
                        // The header row uses technical column names, separated by semicolons.
                        writer.WriteLine(string.Join(";", columns));

                        // Adatok
                        while (reader.Read())
                        {
                            var values = new List<string>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Nulls become empty fields.
                                if (reader.IsDBNull(i))
                                {
                                    values.Add("");
                                }
                                else
                                {
                                    // Values use ToString under the current culture. Semicolons
                                    // inside a value are turned into commas, so "a;b" is written
                                    // as "a,b" and the column count stays right.
                                    var value = reader.GetValue(i)?.ToString() ?? "";
                                    // CSV-ben ; a separator
                                    values.Add(value.Replace(";", ","));
                                }
                            }
                            writer.WriteLine(string.Join(";", values));
                            recordCount++;

                            // Flushes every 10,000 rows, so data reaches the file in steps during
                            // a long export.
                            if (recordCount % 10000 == 0)
                            {
                                writer.Flush();
                            }
                        }
                        writer.Flush();

                        stopwatch.Stop();
                        Mouse.OverrideCursor = null;

                        MessageBox.Show(
                            $"Export sikeres!\n\n" +
                            $"{recordCount:N0} sor exportálva {stopwatch.ElapsedMilliseconds:N0} ms alatt.\n\n" +
                            $"Fájl: {saveDialog.FileName}",
                            "Export kész",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    catch
                    {
                        // Clears the cursor and rethrows so the outer catch shows a single error
                        // message.
                        Mouse.OverrideCursor = null;
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Export hiba:\n\n{ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Feltételek mentése fájlba
        /// </summary>
        private void BtnSaveFilter_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Takes the grid's live grouping as the state to save, overwriting the remembered
                // list.
                _groupedColumnNames = GetCurrentGroupedColumnNames();

                // A filter with groupings but no conditions can still be saved.
                if (_conditions.Count == 0 && _groupedColumnNames.Count == 0)
                {
                    MessageBox.Show("Nincsenek mentendő feltételek vagy csoportosítások!",
                        "Nincs menthető beállítás", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveDialog = new SaveFileDialog
                {
                    Filter = "Business Data Wizard szűrő fájl (*.awfilter)|*.awfilter",
                    FileName = $"Szűrő_{DateTime.Now:yyyy-MM-dd_HHmmss}.awfilter",
                    Title = "Feltételek mentése"
                };

                // Cancelling the dialog saves nothing.
                if (saveDialog.ShowDialog() != true) return;

                // Összeállítjuk a SavedFilterData objektumot
                var filterData = new SavedFilterData
                {
                    SavedDate = DateTime.Now,
                    AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                    DataSource = _currentDataSource.ToString(),
                    GroupedColumnNames = new List<string>(_groupedColumnNames),
                    Conditions = new List<SavedCondition>()
                };

                foreach (var condition in _conditions)
                {
                    if (condition.SelectedField == null || condition.SelectedOperator == null)
                        continue;

                    filterData.Conditions.Add(new SavedCondition
                    {
                        FieldColumnName = condition.SelectedField.ColumnName,
                        OperatorType = condition.SelectedOperator.OperatorType.ToString(),
                        Value = condition.Value,
                        LogicalOperator = condition.LogicalOperator.ToString()
                    });
                }

                // Mentés JSON formátumban
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // Indented JSON with relaxed escaping, so accented characters stay readable in the
                // file. The data source, operator and logical operator are stored as enum names,
                // which BtnLoadFilter parses back.
                string json = JsonSerializer.Serialize(filterData, jsonOptions);
                // Overwrites the chosen file with UTF-8 text.
                System.IO.File.WriteAllText(saveDialog.FileName, json, Encoding.UTF8);

                MessageBox.Show(
                    $"A beállítások sikeresen mentve!\n\n" +
                    $"Fájl: {saveDialog.FileName}\n" +
                    $"Feltételek száma: {filterData.Conditions.Count}\n" +
                    $"Csoportosítások száma: {filterData.GroupedColumnNames.Count}",
                    "Mentés sikeres",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba történt a feltételek mentése során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Feltételek betöltése fájlból
        /// </summary>
        private async void BtnLoadFilter_Click(object sender, RoutedEventArgs e)
        {
            // Declared async void so it can await the imported-table load; all of its errors are
            // caught below.
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Filter = "Business Data Wizard szűrő fájl (*.awfilter)|*.awfilter|Minden fájl (*.*)|*.*",
                    Title = "Feltételek betöltése"
                };

                // Cancelling the open dialog does nothing.
                if (openDialog.ShowDialog() != true) return;

                if (!System.IO.File.Exists(openDialog.FileName))
                {
                    MessageBox.Show("A kiválasztott fájl nem található!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Fájl beolvasása
                string json = System.IO.File.ReadAllText(openDialog.FileName, Encoding.UTF8);
                // Property names must match SavedFilterData; a malformed file raises
                // JsonException, which gets its own message below.
                var filterData = JsonSerializer.Deserialize<SavedFilterData>(json);

                // A file with neither conditions nor groupings is refused before the current state
                // is touched.
                if (filterData == null || (filterData.Conditions.Count == 0 && filterData.GroupedColumnNames.Count == 0))
                {
                    MessageBox.Show("A fájl nem tartalmaz érvényes feltételeket vagy csoportosításokat!",
                        "Érvénytelen fájl", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Meglévő feltételek törlése
                if (_conditions.Count > 0 || GetCurrentGroupedColumnNames().Count > 0)
                {
                    // Asks before discarding current conditions or live groupings; answering No
                    // keeps everything as it was.
                    var result = MessageBox.Show(
                        "A meglévő feltételek és csoportosítások törlésre kerülnek. Folytatja?",
                        "Megerősítés",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (result != MessageBoxResult.Yes) return;
                }

                // Adatforrás ellenőrzése
                DataSourceType loadedDataSource = DataSourceType.AuditXML;
                // A missing or unparsable source name falls back to AuditXML.
                if (!string.IsNullOrEmpty(filterData.DataSource))
                {
                    if (Enum.TryParse<DataSourceType>(filterData.DataSource, out var parsedType))
                    {
                        loadedDataSource = parsedType;
                    }
                }

                // Ha az aktuális forrás mást, állítsuk át
                if (loadedDataSource != _currentDataSource)
                {
                    // Set before the combo changes, and with the handler detached, so the source
                    // switch does not prompt a second time or clear things on its own.
                    _currentDataSource = loadedDataSource;
                    cmbDataSource.SelectionChanged -= CmbDataSource_SelectionChanged;
                    cmbDataSource.SelectedIndex = _currentDataSource switch
                    {
                        DataSourceType.AuditXML => 0,
                        DataSourceType.NAVHeader => 1,
                        DataSourceType.NAVFull => 2,
                        DataSourceType.ImportedTable => 3,
                        _ => 0
                    };
                    // Reattached only after the index is set, so later user changes are handled
                    // again.
                    cmbDataSource.SelectionChanged += CmbDataSource_SelectionChanged;
                    // Rebuilds fields for the loaded source. For ImportedTable the fields come
                    // from the table load below.
                    InitializeFields();
                    // Shows the table picker only for ImportedTable.
                    cmbImportedTable.Visibility = _currentDataSource == DataSourceType.ImportedTable ? Visibility.Visible : Visibility.Collapsed;
                    if (_currentDataSource == DataSourceType.ImportedTable)
                    {
                        // Selecting the first table loads its fields before the conditions below look them up.
                        await LoadImportedTablesAsync();
                    }

                    // Ablak címének frissítése
                    if (txtTitle != null)
                    {
                        // Only AuditXML gets its own title here; every other source is titled as
                        // NAV invoices.
                        txtTitle.Text = _currentDataSource == DataSourceType.AuditXML
                            ? "Általános lekérdező - AuditXML"
                            : "Általános lekérdező - NAV számlák";
                    }
                }

                // Conditions are cleared whether or not the source changed.
                _conditions.Clear();
                // Grouping is applied before any query runs. ApplyGrouping skips columns the grid
                // does not have, while _groupedColumnNames keeps them all for the next query.
                _groupedColumnNames = filterData.GroupedColumnNames
                    .Where(columnName => !string.IsNullOrWhiteSpace(columnName))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // With no grid columns yet, ApplyGrouping applies nothing, while the full list
                // waits for the next query.
                ApplyGrouping();

                // Feltételek létrehozása
                int loadedCount = 0;
                int skippedCount = 0;

                // Each saved row is rebuilt only if its field, operator type and field-specific
                // operator all resolve; otherwise it is counted as skipped.
                foreach (var savedCondition in filterData.Conditions)
                {
                    // Mező keresése
                    var field = _availableFields.FirstOrDefault(f =>
                        f.ColumnName == savedCondition.FieldColumnName);

                    // Field names must match exactly here, including case, unlike the
                    // case-insensitive matching used for parameters and templates.
                    if (field == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    // Operátor keresése
                    if (!Enum.TryParse<OperatorType>(savedCondition.OperatorType, out var operatorType))
                    {
                        // An operator name that is not a known enum name counts as skipped.
                        skippedCount++;
                        continue;
                    }

                    // Feltétel létrehozása
                    var condition = new QueryCondition
                    {
                        AvailableFields = _availableFields
                    };

                    // PropertyChanged esemény feliratkozása
                    condition.PropertyChanged += Condition_PropertyChanged;

                    // The field is set before the operator list is rebuilt, as in the other
                    // condition builders.
                    condition.SelectedField = field;
                    // The operator list must match the field's type before the saved operator is
                    // looked up in it.
                    condition.UpdateOperatorsForField();

                    // Operátor beállítása
                    var op = condition.AvailableOperators.FirstOrDefault(o => o.OperatorType == operatorType);
                    // An operator the field no longer offers also counts as skipped.
                    if (op == null)
                    {
                        skippedCount++;
                        continue;
                    }

                    condition.SelectedOperator = op;
                    // A missing value becomes an empty string.
                    condition.Value = savedCondition.Value ?? "";

                    // Logikai operátor
                    if (!string.IsNullOrEmpty(savedCondition.LogicalOperator) &&
                        Enum.TryParse<LogicalOperatorType>(savedCondition.LogicalOperator, out var logicalOp))
                    {
                        // A missing or unparsable logical operator leaves the condition's default
                        // in place.
                        condition.LogicalOperator = logicalOp;
                    }

                    // Feltétel hozzáadása
                    _conditions.Add(condition);
                    loadedCount++;
                }

                // Editor state tisztítása
                dataGridResults.ItemsSource = null;
                // Old rows are detached so they cannot be mistaken for results of the loaded
                // filter. Grid columns and the sum footer are left as they were.
                txtResultCount.Text = "0 találat";

                // The message names AuditXML or NAV invoices only, even for an imported table.
                string dataSourceText = _currentDataSource == DataSourceType.AuditXML ? "AuditXML" : "NAV számlák";
                string message = $"Beállítások betöltve!\n\n" +
                                 $"Adatforrás: {dataSourceText}\n" +
                                 $"Betöltött feltételek: {loadedCount}\n" +
                                 $"Betöltött csoportosítások: {_groupedColumnNames.Count}";

                // Skipped rows turn the message into a warning and add their count.
                if (skippedCount > 0)
                {
                    message += $"\nKihagyott feltételek: {skippedCount}\n\n" +
                               $"(Néhány feltétel nem kompatibilis az aktuális verzióval)";
                }

                MessageBox.Show(message, "Betöltés sikeres",
                    MessageBoxButton.OK,
                    skippedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (JsonException jsonEx)
            {
                MessageBox.Show($"A fájl formátuma érvénytelen!\n\n{jsonEx.Message}",
                    "Érvénytelen fájl", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba történt a feltételek betöltése során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Bezárás
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Goes through the Closing handler, so unsaved results still prompt.
            Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            // Opens the same help page as F1.
            DocumentationHelper.Open(DocumentationPath);
        }

        private void BtnConditionOperations_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu on a normal click, placed under the button; without
            // a menu the click does nothing.
            if (sender is not Button button || button.ContextMenu == null)
            {
                return;
            }

            // PlacementTarget must be set in code because the menu is opened here rather than by a
            // right-click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void BtnResultOperations_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
            {
                return;
            }

            // Same drop-down behaviour as the condition operations button.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
            {
                return;
            }

            // Same drop-down behaviour, used for the export choices.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Lekérdezés eredmény mentése adatbázisba
        /// </summary>
        private async void BtnSaveResult_Click(object sender, RoutedEventArgs e)
        {
            // Only a non-empty result currently shown in the grid can be saved, but the saved data
            // is read again below from the full query without the display limit.
            try
            {
                // Ellenőrzés: Van-e eredmény?
                if (dataGridResults.ItemsSource is not DataView currentView || currentView.Count == 0)
                {
                    // A missing or empty grid view is refused before any query runs.
                    MessageBox.Show(
                        "Nincs mentendő eredmény! Először futtasson le egy lekérdezést.",
                        "Nincs adat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Összes oszlop lekérése a teljes lekérdezésből
                string fullQuery = BuildQuery();
                // Column names offered in the save dialog, read from the unlimited query without
                // reading rows.
                var availableColumns = new List<string>();

                // Opens the query once just to read its column list.
                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = fullQuery;
                        using (var reader = command.ExecuteReader())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                availableColumns.Add(reader.GetName(i));
                            }
                        }
                    }
                }

                // Mentés dialógus megnyitása
                var dialog = new SaveQueryResultDialog
                {
                    Owner = this,
                    DataSourceType = _currentDataSource,
                    AvailableColumns = availableColumns,
                    DatabasePath = AppSettings.Instance.OpenCompanyFilePath
                };

                // Cancelling the dialog ends the save before any data is read.
                if (dialog.ShowDialog() != true)
                {
                    return; // Felhasználó megszakította
                }

                // Feltételek szerializálása
                var conditionsList = _conditions.Select(c => new
                {
                    FieldColumnName = c.SelectedField?.ColumnName ?? "",
                    OperatorType = c.SelectedOperator?.OperatorType.ToString() ?? "",
                    Value = c.Value,
                    LogicalOperator = c.LogicalOperator.ToString()
                }).ToList();
                // The conditions are stored as JSON with empty strings for a missing field or
                // operator. Unlike a filter file, rows are not skipped here.
                string conditionsJson = JsonSerializer.Serialize(conditionsList);

                // Mentési paraméterek
                string databasePath = AppSettings.Instance.OpenCompanyFilePath ?? "";
                // Copied into locals so the background task uses the values from the moment of
                // saving.
                DataSourceType currentDataSource = _currentDataSource;
                // The same SQL text is both run and stored with the saved result.
                string fullQueryFinal = fullQuery;

                // Progress reporter a mentő szálba
                var progress = new Progress<(string Status, string Detail)>(state =>
                {
                    // Progress<T> posts each report to the thread that created it, here the UI
                    // thread, so the overlay can be updated safely.
                    UpdateSaveProgress(state.Status, state.Detail);
                });

                // Shows the overlay before the background work starts.
                UpdateSaveProgress(
                    "Eredmények beolvasása...",
                    "Nagy adatmennyiségnél a mentés akár fél percig is eltarthat.");

                // Háttérszál: teljes eredmény betöltése + mentés
                var result = await Task.Run(() =>
                {
                    // 1. Lépés: Teljes eredmény beolvasása (LIMIT nélkül)
                    ((IProgress<(string, string)>)progress).Report(
                        ("Eredmények beolvasása...", "A teljes lekérdezési eredmény előkészítése folyamatban van."));

                    // Runs on a thread-pool thread with its own connection, loading every matching
                    // row into memory.
                    DataTable resultDataTable = new DataTable();
                    // Uses its own read-only connection on the worker thread rather than sharing
                    // one with the UI thread.
                    using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = fullQueryFinal;
                            using (var reader = command.ExecuteReader())
                            {
                                // Oszlopok létrehozása
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    resultDataTable.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                                }

                                // Adatok betöltése
                                while (reader.Read())
                                {
                                    var row = resultDataTable.NewRow();
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                                    }
                                    resultDataTable.Rows.Add(row);
                                }
                            }
                        }
                    }

                    // Ha nincs adat, üres eredmény
                    if (resultDataTable.Rows.Count == 0)
                    {
                        // Zero rows at save time, for example if the data changed since the
                        // display, is reported as not saved.
                        return (SavedQueryResultId: 0L, RowCount: 0, Success: false);
                    }

                    // 2. Lépés: Mentés adatbázisba
                    ((IProgress<(string, string)>)progress).Report(
                        ("Mentés adatbázisba...", $"{resultDataTable.Rows.Count:N0} sor mentése folyamatban van."));

                    // The service gets the company file path, the dialog's name, description,
                    // value and group columns and tags, the source, the SQL text, the condition
                    // JSON and the full table.
                    var service = new SavedQueryResultService();
                    // Returns the id of the new saved result, which is shown to the user.
                    var savedId = service.SaveQueryResult(
                        databasePath,
                        dialog.QueryName,
                        dialog.Description,
                        currentDataSource,
                        fullQueryFinal,
                        conditionsJson,
                        resultDataTable,
                        dialog.ValueColumnName,
                        dialog.GroupByColumnName,
                        dialog.Tags);

                    // Success carries the id and row count back to the UI thread.
                    return (SavedQueryResultId: savedId, RowCount: resultDataTable.Rows.Count, Success: true);
                });

                // Ellenőrzés: Van-e eredmény?
                if (!result.Success)
                {
                    // Shown when the background load found no rows.
                    MessageBox.Show(
                        "A lekérdezés nem adott vissza eredményt!",
                        "Nincs adat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Reports the name, row count and new id.
                MessageBox.Show(
                    $"Lekérdezés eredmény sikeresen mentve!\n\n" +
                    $"Név: {dialog.QueryName}\n" +
                    $"Sorok száma: {result.RowCount:N0}\n" +
                    $"Mentés ID: {result.SavedQueryResultId}",
                    "Siker",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Only a successful save clears the flag, so closing no longer prompts.
                _hasUnsavedResults = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Hiba történt a mentés során:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Hides the overlay on every exit, including a cancelled dialog or an error.
                HideSaveProgress();
            }
        }

        /// <summary>
        /// Mentett eredmények megnyitása
        /// </summary>
        private void BtnLoadSavedResults_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The company file path identifies the database holding saved results.
                string? databasePath = AppSettings.Instance.OpenCompanyFilePath;
                // Without an open company there is nowhere to read saved results from.
                if (string.IsNullOrEmpty(databasePath))
                {
                    MessageBox.Show("Nincs megnyitott cég!", "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The manager is modal and owned by this window.
                var manager = new SavedQueryResultsManagerView(databasePath)
                {
                    Owner = this
                };
                // ShowDialog blocks until the manager closes; its result is not used.
                manager.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba történt a mentett eredmények megnyitása során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ConfigureResultColumns(DataTable results)
        {
            // Rebuilds every grid column from the DataTable, with no auto-generation.
            dataGridResults.Columns.Clear();
            // Definitions come from the fixed sources only; imported tables get none, so their
            // headers are raw column names. Duplicate column names keep the first definition.
            var definitionsByColumn = GetResultFieldDefinitions()
                .GroupBy(field => field.ColumnName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (DataColumn column in results.Columns)
            {
                // Technical key columns stay in the data but get no grid column.
                if (IsHiddenTechnicalColumn(column.ColumnName))
                {
                    continue;
                }

                // field stays null when there is no definition; width and format then fall back to
                // the CLR column type.
                definitionsByColumn.TryGetValue(column.ColumnName, out var field);

                // Export header names double as grid headers.
                var gridColumn = new GridTextColumn
                {
                    MappingName = column.ColumnName,
                    HeaderText = field?.ExcelFieldName ?? column.ColumnName,
                    Width = GetResultColumnWidth(column.ColumnName, field, column)
                };

                // Formatting changes only what is displayed; the bound value keeps its type for
                // sorting and grouping.
                var format = GetResultColumnFormat(column.ColumnName, field, column.DataType);
                if (!string.IsNullOrWhiteSpace(format))
                {
                    // The binding path is the column name, which the grid resolves against
                    // DataRowView.
                    gridColumn.DisplayBinding = new Binding(column.ColumnName)
                    {
                        StringFormat = format
                    };
                }

                dataGridResults.Columns.Add(gridColumn);
            }
        }

        private void ApplyGrouping()
        {
            // The grid is used through dynamic to reach its group column collection.
            dynamic grid = dataGridResults;
            dynamic groupDescriptions = grid.GroupColumnDescriptions;
            // Starts from no grouping and rebuilds it from `_groupedColumnNames` alone.
            groupDescriptions.Clear();

            foreach (var columnName in _groupedColumnNames)
            {
                // Names without a grid column are skipped here but stay in the list for later.
                if (!HasResultColumn(columnName))
                {
                    continue;
                }

                // Groupings are added in list order, which sets the nesting order.
                groupDescriptions.Add(new GroupColumnDescription
                {
                    ColumnName = columnName
                });
            }
        }

        private List<string> GetCurrentGroupedColumnNames()
        {
            // Reads the live grouping state, including changes the user made in the grid.
            var columnNames = new List<string>();

            dynamic grid = dataGridResults;
            // The collection is only enumerated, as a plain IEnumerable.
            var groupDescriptions = (System.Collections.IEnumerable)grid.GroupColumnDescriptions;

            foreach (var rawDescription in groupDescriptions)
            {
                // Entries without a column name are ignored.
                if (rawDescription is GroupColumnDescription description && !string.IsNullOrWhiteSpace(description.ColumnName))
                {
                    columnNames.Add(description.ColumnName);
                }
            }

            // Duplicates are removed case-insensitively, keeping the first spelling.
            return columnNames
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private bool HasResultColumn(string columnName)
        {
            dynamic grid = dataGridResults;
            // Scans the grid's current columns, so before the first query the answer is always
            // false.
            var resultColumns = (System.Collections.IEnumerable)grid.Columns;

            foreach (var column in resultColumns)
            {
                // MappingName is read by reflection and compared case-insensitively.
                var mappingName = column?.GetType().GetProperty("MappingName")?.GetValue(column) as string;
                if (string.Equals(mappingName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private void DataGridResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens unless a row is selected.
            if (dataGridResults.SelectedItem is not DataRowView rowView)
            {
                return;
            }

            dynamic grid = dataGridResults;
            // The column name comes from the current column, with a fallback through its
            // GridColumn.
            string? columnName = (string?)grid.CurrentColumn?.MappingName;

            // Tries the nested GridColumn only when the first lookup gave nothing.
            if (string.IsNullOrWhiteSpace(columnName))
            {
                columnName = (string?)grid.CurrentColumn?.GridColumn?.MappingName;
            }

            if (string.IsNullOrWhiteSpace(columnName))
            {
                // Without a column name the double-click is ignored.
                return;
            }

            // The helper gets the column name, row and connection string and handles navigation
            // from there.
            DataGridNavigationHelper.HandleDoubleClick(columnName, rowView, _connectionString);
        }

        private IEnumerable<QueryField> GetResultFieldDefinitions()
        {
            // Fresh, unsorted definitions per fixed source, separate from `_availableFields`;
            // imported tables return none.
            return _currentDataSource switch
            {
                DataSourceType.AuditXML => QueryFieldDefinitions.GetAuditXmlFields(),
                DataSourceType.NAVHeader => QueryFieldDefinitions.GetNavHeaderFields(),
                DataSourceType.NAVFull => QueryFieldDefinitions.GetNavFullFields(),
                _ => Enumerable.Empty<QueryField>()
            };
        }

        private static double GetResultColumnWidth(string columnName, QueryField? field, DataColumn dataColumn)
        {
            // Width priority: the fixed table first, then the field's declared type, then the
            // column's CLR type, then a default of 140. For example, exchange_rate gets 100 from
            // the table even though it is a decimal.
            if (ResultColumnWidths.TryGetValue(columnName, out var configuredWidth))
            {
                return configuredWidth;
            }

            // Declared types: timestamp 150, date and decimal 130, integer 90.
            if (field?.DataType == FieldDataType.Timestamp)
            {
                return 150;
            }

            if (field?.DataType == FieldDataType.Date)
            {
                return 130;
            }

            if (field?.DataType == FieldDataType.Decimal)
            {
                return 130;
            }

            if (field?.DataType == FieldDataType.Integer)
            {
                return 90;
            }

            // Used when no definition exists, as with imported tables.
            if (dataColumn.DataType == typeof(DateTime))
            {
                return 130;
            }

            if (dataColumn.DataType == typeof(decimal) ||
                dataColumn.DataType == typeof(double) ||
                dataColumn.DataType == typeof(float))
            {
                return 130;
            }

            if (dataColumn.DataType == typeof(int) ||
                dataColumn.DataType == typeof(long) ||
                dataColumn.DataType == typeof(short))
            {
                return 90;
            }

            // Text and any other type fall through to 140.
            return 140;
        }

        private static string? GetResultColumnFormat(string columnName, QueryField? field, Type dataType)
        {
            // Exchange rates get four decimals whatever their type; this check comes first.
            if (columnName.Equals("exchange_rate", StringComparison.OrdinalIgnoreCase) ||
                columnName.Equals("advance_exchange_rate", StringComparison.OrdinalIgnoreCase))
            {
                return "N4";
            }

            // Declared types first: timestamps with seconds, dates without time, decimals with two
            // places. Integer fields get no format.
            if (field?.DataType == FieldDataType.Timestamp)
            {
                return "yyyy-MM-dd HH:mm:ss";
            }

            if (field?.DataType == FieldDataType.Date)
            {
                return "yyyy-MM-dd";
            }

            if (field?.DataType == FieldDataType.Decimal)
            {
                return "N2";
            }

            // CLR-type fallbacks for columns without a definition.
            if (dataType == typeof(DateTime))
            {
                return "yyyy-MM-dd";
            }

            if (dataType == typeof(decimal) || dataType == typeof(double) || dataType == typeof(float))
            {
                return "N2";
            }

            // Null means the value is displayed as is.
            return null;
        }

        /// <summary>
        /// Keyboard handler
        /// </summary>
        private async void QueryBuilderWindowView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Alt and Ctrl are kept, so Shift is ignored: Ctrl+Alt+Shift+X also triggers the
            // download.
            var modifiers = Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control);
            // With Alt held WPF reports Key.System, and the real key is in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // F1 counts only with no modifier at all, Shift included.
            if (Keyboard.Modifiers == ModifierKeys.None && key == Key.F1)
            {
                DocumentationHelper.Open(DocumentationPath);
                e.Handled = true;
                return;
            }

            // Every other key passes through unhandled.
            if (modifiers != (ModifierKeys.Alt | ModifierKeys.Control) || key != Key.X)
            {
                return;
            }

            // The shortcut works only on the NAV sources, whose rows carry invoice fields.
            if (_currentDataSource != DataSourceType.NAVHeader && _currentDataSource != DataSourceType.NAVFull)
            {
                return;
            }

            // Marked handled before the await, because once the handler awaits, setting it later
            // would have no effect.
            e.Handled = true;
            await DownloadSelectedNavInvoiceXmlAsync();
        }

        private async Task DownloadSelectedNavInvoiceXmlAsync()
        {
            // Works on the selected grid row.
            if (dataGridResults.SelectedItem is not DataRowView rowView)
            {
                MessageBox.Show(
                    "Először válasszon ki egy NAV számla sort a táblázatból!",
                    "Nincs kiválasztott sor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Values are read by column name; a missing column or a null gives null.
            var invoiceNumber = GetRowStringValue(rowView, "invoice_number");
            var invoiceDirection = GetRowStringValue(rowView, "invoice_direction");
            var invoiceOperation = GetRowStringValue(rowView, "invoice_operation");
            var supplierTaxNumber = GetRowStringValue(rowView, "supplier_tax_number");
            // Only used when the operation is CREATE.
            var batchIndex = GetRowIntValue(rowView, "batch_index");

            // Invoice number and direction are required; the other values may be absent.
            if (string.IsNullOrWhiteSpace(invoiceNumber) || string.IsNullOrWhiteSpace(invoiceDirection))
            {
                MessageBox.Show(
                    "A kiválasztott sorból nem olvasható ki a számlaszám vagy az irány.",
                    "Hiányzó adatok",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The folder is chosen before NAV is contacted.
            var folderDialog = new OpenFolderDialog
            {
                Title = "Válassza ki a könyvtárat a NAV SzámlaXML mentéséhez"
            };

            if (folderDialog.ShowDialog() != true)
            {
                return;
            }

            // NAV credentials come from the technical user stored for this connection.
            var technicalUser = NavTechnicalUserService.GetTechnicalUser(_connectionString);
            if (technicalUser == null)
            {
                MessageBox.Show(
                    "Nincs NAV technikai felhasználó beállítva.",
                    "Hiányzó NAV beállítás",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The wait cursor is reset in the finally block.
                Mouse.OverrideCursor = Cursors.Wait;

                // The NAV client configuration is built from the stored technical user.
                var configuration = NAVConfiguration.CreateFromTechnicalUser(technicalUser);
                // The test flag is set only when the stored environment equals "TEST", compared
                // exactly including case.
                var navService = new NAVService(configuration, technicalUser.Environment == "TEST");

                // Kötegindex csak CREATE művelet esetén kerül elküldésre
                var batchIndexToSend = string.Equals(invoiceOperation, "CREATE", StringComparison.OrdinalIgnoreCase)
                    ? batchIndex
                    : null;

                // The supplier tax number is sent even when null; the service decides how to use
                // it.
                var queryResponse = await navService.QueryInvoiceDataAsync(invoiceNumber, invoiceDirection, batchIndexToSend, supplierTaxNumber);

                // Any function code other than "OK" is shown as an error, with a fallback text
                // when NAV sent no message.
                if (queryResponse.Result?.FuncCode != "OK")
                {
                    MessageBox.Show(
                        queryResponse.Result?.Message ?? "Ismeretlen NAV hiba.",
                        "NAV lekérdezési hiba",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // If a query with a batch index returns no content, it is retried once without the
                // batch index.
                if ((queryResponse.InvoiceDataResult == null || string.IsNullOrWhiteSpace(queryResponse.InvoiceDataResult.InvoiceDataContent))
                    && batchIndexToSend.HasValue)
                {
                    // The retry replaces the first response completely.
                    queryResponse = await navService.QueryInvoiceDataAsync(invoiceNumber, invoiceDirection, null, supplierTaxNumber);

                    if (queryResponse.Result?.FuncCode != "OK")
                    {
                        MessageBox.Show(
                            queryResponse.Result?.Message ?? "Ismeretlen NAV hiba.",
                            "NAV lekérdezési hiba",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }

                // If there is still no content after the optional retry, nothing is written.
                if (queryResponse.InvoiceDataResult == null || string.IsNullOrWhiteSpace(queryResponse.InvoiceDataResult.InvoiceDataContent))
                {
                    MessageBox.Show(
                        "A NAV válasz nem tartalmazott számla XML-t.",
                        "Nincs XML tartalom",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Decodes the content, taking the compression indicator into account.
                var xmlContent = InvoiceDataHelper.DecodeInvoiceData(
                    queryResponse.InvoiceDataResult.InvoiceDataContent,
                    queryResponse.InvoiceDataResult.CompressedContentIndicator);

                // Characters not allowed in file names are replaced, so an invoice number such as
                // "A/12/001" can name a file.
                var safeInvoiceNumber = SanitizeFileName(invoiceNumber);
                // The timestamp suffix keeps repeated downloads of the same invoice from sharing a
                // name.
                var fileName = $"{safeInvoiceNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.xml";
                var filePath = System.IO.Path.Combine(folderDialog.FolderName, fileName);

                // Written as UTF-8 text, overwriting any file with the same path.
                await File.WriteAllTextAsync(filePath, xmlContent, Encoding.UTF8);

                MessageBox.Show(
                    $"A SzámlaXML mentése sikeres.\n\n{filePath}",
                    "Mentés kész",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Nem sikerült letölteni vagy menteni a NAV SzámlaXML-t:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every path through the try, including the early returns.
                Mouse.OverrideCursor = null;
            }
        }

        private static string? GetRowStringValue(DataRowView row, string columnName)
        {
            // A missing column and a database null both give null.
            if (!row.Row.Table.Columns.Contains(columnName) || row.Row[columnName] == DBNull.Value)
            {
                return null;
            }

            // Other values come back as ToString text.
            return row.Row[columnName]?.ToString();
        }

        private static int? GetRowIntValue(DataRowView row, string columnName)
        {
            // A missing column or a null gives null.
            if (!row.Row.Table.Columns.Contains(columnName) || row.Row[columnName] == DBNull.Value)
            {
                return null;
            }

            // Parses the value's text, so non-integer text such as "3.5" also gives null.
            return int.TryParse(row.Row[columnName]?.ToString(), out var value)
                ? value
                : null;
        }

        private static string SanitizeFileName(string fileName)
        {
            // Uses the platform's list of characters that are invalid in file names.
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Each invalid character becomes '_' one for one, so the length does not change.
            var sanitized = new string(fileName
                .Select(ch => invalidChars.Contains(ch) ? '_' : ch)
                .ToArray());

            // A blank name falls back to "nav_invoice".
            return string.IsNullOrWhiteSpace(sanitized) ? "nav_invoice" : sanitized;
        }

        /// <summary>
        /// Vizuális szülő keresése
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Delegates the visual tree walk to DataGridNavigationHelper.
            return DataGridNavigationHelper.FindVisualParent<T>(child);
        }
    }
}
