/*
 * Holds the editable state of one filter condition row in a query builder: the chosen field,
 * operator, value text and the And/Or link to its neighbours, plus flags computed from the field's
 * lookup definition and the chosen operator. Setting SelectedField or SelectedOperator raises
 * change notifications for every derived flag that reads it, so bound controls re-evaluate without
 * any extra call. The operator list is not rebuilt by the SelectedField setter;
 * UpdateOperatorsForField must be called after the field changes, and it then picks the first
 * operator. SavedFilterData and SavedCondition define the JSON shape of a saved filter with
 * operators kept as strings, while QueryBuilderParameters and QueryBuilderConditionParameter carry
 * the same kind of conditions with typed enums.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Text.Json.Serialization;
using NortaLio.Models;

namespace NortaLio.Views
{
    /// <summary>
    /// UpdateOperatorsForField creates new instances on every call, so an operator taken from an
    /// earlier list is never reference-equal to any entry of the rebuilt list.
    /// </summary>
    public class QueryOperator
    {
        public string DisplayName { get; set; } = "";
        public OperatorType OperatorType { get; set; }
    }

    /// <summary>
    /// Value and display pair held by InlineLookupItems.
    /// </summary>
    public class QueryLookupItem
    {
        public string Value { get; set; } = string.Empty;
        public string DisplayText { get; set; } = string.Empty;
    }

    /// <summary>
    /// View model for one condition row; no setter checks for equality except
    /// LogicalOperatorVisibility, so assigning the same value still raises notifications.
    /// </summary>
    public class QueryCondition : INotifyPropertyChanged
    {
        private QueryField? _selectedField;
        private QueryOperator? _selectedOperator;
        private string _value = "";
        private LogicalOperatorType _logicalOperator = LogicalOperatorType.And;
        private Visibility _logicalOperatorVisibility;
        /// <summary>
        /// Static, so one counter is shared by every instance in the process.
        /// </summary>
        private static int _idCounter;
        private readonly string _uniqueGroupName;
        private System.Collections.ObjectModel.ObservableCollection<QueryLookupItem> _inlineLookupItems = new();

        public List<QueryField> AvailableFields { get; set; } = new List<QueryField>();
        public System.Collections.ObjectModel.ObservableCollection<QueryOperator> AvailableOperators { get; set; } = new();

        public QueryCondition()
        {
            // Interlocked.Increment returns the incremented value, so the first instance gets
            // suffix 1, the second 2, and two instances built on different threads still never
            // share a name.
            _uniqueGroupName = $"LogicalOperatorGroup_{Interlocked.Increment(ref _idCounter)}";
        }

        public string UniqueGroupName => _uniqueGroupName;

        public QueryField? SelectedField
        {
            get => _selectedField;
            // The derived lookup properties have no backing fields and are computed from
            // _selectedField, so each one must be announced here or bindings keep showing the
            // previous field's state.
            set
            {
                _selectedField = value;
                OnPropertyChanged(nameof(SelectedField));
                OnPropertyChanged(nameof(SelectedFieldHasLookup));
                OnPropertyChanged(nameof(SelectedFieldUsesInlineLookup));
                OnPropertyChanged(nameof(UseInlineLookupComboBox));
                OnPropertyChanged(nameof(ShowLookupShortcutBadge));
                OnPropertyChanged(nameof(LookupHintText));
            }
        }

        public QueryOperator? SelectedOperator
        {
            get => _selectedOperator;
            // The operator only feeds the inline combo box choice and what follows from it; the
            // two field-only flags are not raised here.
            set
            {
                _selectedOperator = value;
                OnPropertyChanged(nameof(SelectedOperator));
                OnPropertyChanged(nameof(UseInlineLookupComboBox));
                OnPropertyChanged(nameof(ShowLookupShortcutBadge));
                OnPropertyChanged(nameof(LookupHintText));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        public LogicalOperatorType LogicalOperator
        {
            get => _logicalOperator;
            set
            {
                _logicalOperator = value;
                OnPropertyChanged(nameof(LogicalOperator));
                OnPropertyChanged(nameof(LogicalOperatorDisplay));
            }
        }

        /// <summary>
        /// Only And maps to the first label; any other enum value shows the second.
        /// </summary>
        public string LogicalOperatorDisplay => LogicalOperator == LogicalOperatorType.And ? "ÉS" : "VAGY";

        public Visibility LogicalOperatorVisibility
        {
            get => _logicalOperatorVisibility;
            set
            {
                // Returns early on an equal value, so repeated assignments raise no notification.
                if (_logicalOperatorVisibility == value)
                {
                    return;
                }

                _logicalOperatorVisibility = value;
                OnPropertyChanged(nameof(LogicalOperatorVisibility));
            }
        }

        /// <summary>
        /// The comparison with true turns a null field into false instead of a null bool.
        /// </summary>
        public bool SelectedFieldHasLookup => SelectedField?.HasLookupDefinition == true;

        public bool SelectedFieldUsesInlineLookup =>
            SelectedField?.LookupDefinition?.UiMode == QueryFieldLookupUiMode.ComboBox;

        /// <summary>
        /// True only when the field's lookup UI mode is ComboBox and the operator is Equals or
        /// NotEquals; a ComboBox field with In gives false, and with a null operator also false.
        /// </summary>
        public bool UseInlineLookupComboBox =>
            SelectedFieldUsesInlineLookup
            && SelectedOperator?.OperatorType is OperatorType.Equals or OperatorType.NotEquals;

        /// <summary>
        /// Example: a ComboBox lookup field with operator In has a lookup but no inline combo box,
        /// so the badge shows.
        /// </summary>
        public bool ShowLookupShortcutBadge => SelectedFieldHasLookup && !UseInlineLookupComboBox;

        public System.Collections.ObjectModel.ObservableCollection<QueryLookupItem> InlineLookupItems
        {
            get => _inlineLookupItems;
            set
            {
                // Replacing the whole collection raises a notification so bindings move to the new
                // instance; changes inside the collection are reported by the collection itself.
                _inlineLookupItems = value;
                OnPropertyChanged(nameof(InlineLookupItems));
            }
        }

        public string LookupHintText
        {
            get
            {
                // No lookup means no hint; otherwise the text depends on whether the inline combo
                // box is used.
                if (!SelectedFieldHasLookup)
                {
                    return string.Empty;
                }

                return UseInlineLookupComboBox
                    ? "Ehhez a mezőhöz beépített választólista érhető el."
                    : "Ehhez a mezőhöz választólista érhető el. Nyomja meg az F2-t.";
            }
        }

        /// <summary>
        /// Raises the same notifications as the SelectedField setter without replacing the field,
        /// for when data those properties read from the current field changes while the reference
        /// stays the same.
        /// </summary>
        public void RefreshLookupUiState()
        {
            OnPropertyChanged(nameof(SelectedFieldHasLookup));
            OnPropertyChanged(nameof(SelectedFieldUsesInlineLookup));
            OnPropertyChanged(nameof(UseInlineLookupComboBox));
            OnPropertyChanged(nameof(ShowLookupShortcutBadge));
            OnPropertyChanged(nameof(LookupHintText));
        }

        /// <summary>
        /// Clears first, so a null field leaves an empty list and returns without touching
        /// SelectedOperator. Example: a String field with SupportsRelationalOperators gets 2 + 4 +
        /// 5 + 2 + 2 = 15 operators; an Integer field without it gets 2 + 2 + 2 = 6.
        /// </summary>
        public void UpdateOperatorsForField()
        {
            AvailableOperators.Clear();
            if (SelectedField == null) return;

            // AdatT Tipustól függő listák
            AvailableOperators.Add(new QueryOperator { DisplayName = "= (egyenlő)", OperatorType = OperatorType.Equals });
            AvailableOperators.Add(new QueryOperator { DisplayName = "!= (nem egyenlő)", OperatorType = OperatorType.NotEquals });

            // Relational operators need both the field flag and one of these data types; with the
            // flag set, any other data type still gets none.
            if (SelectedField.SupportsRelationalOperators &&
                (SelectedField.DataType == FieldDataType.Integer ||
                 SelectedField.DataType == FieldDataType.Decimal ||
                 SelectedField.DataType == FieldDataType.Date ||
                 SelectedField.DataType == FieldDataType.Timestamp ||
                 SelectedField.DataType == FieldDataType.String))
            {
                AvailableOperators.Add(new QueryOperator { DisplayName = "< (kisebb)", OperatorType = OperatorType.LessThan });
                AvailableOperators.Add(new QueryOperator { DisplayName = "<= (kisebb vagy egyenlő)", OperatorType = OperatorType.LessOrEqual });
                AvailableOperators.Add(new QueryOperator { DisplayName = "> (nagyobb)", OperatorType = OperatorType.GreaterThan });
                AvailableOperators.Add(new QueryOperator { DisplayName = ">= (nagyobb vagy egyenlő)", OperatorType = OperatorType.GreaterOrEqual });
            }

            if (SelectedField.DataType == FieldDataType.String)
            {
                AvailableOperators.Add(new QueryOperator { DisplayName = "LIKE (tartalmaz mintát)", OperatorType = OperatorType.Like });
                AvailableOperators.Add(new QueryOperator { DisplayName = "NOT LIKE (nem tartalmaz mintát)", OperatorType = OperatorType.NotLike });
                AvailableOperators.Add(new QueryOperator { DisplayName = "Kezdődik ezzel", OperatorType = OperatorType.StartsWith });
                AvailableOperators.Add(new QueryOperator { DisplayName = "Végződik ezzel", OperatorType = OperatorType.EndsWith });
                AvailableOperators.Add(new QueryOperator { DisplayName = "Tartalmazza", OperatorType = OperatorType.Contains });
            }

            // In and NotIn are added for every non-null field regardless of type.
            AvailableOperators.Add(new QueryOperator { DisplayName = "IN (értékek listájában)", OperatorType = OperatorType.In });
            AvailableOperators.Add(new QueryOperator { DisplayName = "NOT IN (értékek listáján kívül)", OperatorType = OperatorType.NotIn });

            // IS NULL és IS NOT NULL operátorok - csak sztring típusnál jelentősek az üres ('') értékekre
            if (SelectedField.DataType == FieldDataType.String)
            {
                AvailableOperators.Add(new QueryOperator { DisplayName = "IS NULL (üres vagy csak szóköz)", OperatorType = OperatorType.IsNull });
                AvailableOperators.Add(new QueryOperator { DisplayName = "IS NOT NULL (nem üres, van tartalma)", OperatorType = OperatorType.IsNotNull });
            }
            else
            {
                AvailableOperators.Add(new QueryOperator { DisplayName = "IS NULL (üres)", OperatorType = OperatorType.IsNull });
                AvailableOperators.Add(new QueryOperator { DisplayName = "IS NOT NULL (nem üres)", OperatorType = OperatorType.IsNotNull });
            }

            // Alapból az elsőt válasszuk ki
            if (AvailableOperators.Count > 0)
                SelectedOperator = AvailableOperators[0];
        }

        /// <summary>
        /// Raised by every property setter and by RefreshLookupUiState.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// With no subscribers the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // === MENTÉS / BETÖLTÉS FORMÁTUM ===
    public class SavedFilterData
    {
        /// <summary>
        /// The JSON names are fixed by attributes, so renaming a C# property does not change the
        /// saved file format.
        /// </summary>
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = "";

        [JsonPropertyName("savedDate")]
        public DateTime SavedDate { get; set; }

        /// <summary>
        /// Used whenever the JSON omits the property.
        /// </summary>
        [JsonPropertyName("dataSource")]
        public string DataSource { get; set; } = "AuditXML";

        /// <summary>
        /// Holds column names as plain strings in the order they appear in the file.
        /// </summary>
        [JsonPropertyName("groupedColumnNames")]
        public List<string> GroupedColumnNames { get; set; } = new();

        [JsonPropertyName("conditions")]
        public List<SavedCondition> Conditions { get; set; } = new();
    }

    public class SavedCondition
    {
        [JsonPropertyName("fieldColumnName")]
        public string FieldColumnName { get; set; } = "";

        /// <summary>
        /// Kept as text, unlike the enum in QueryBuilderConditionParameter, so any string in the
        /// file is accepted at deserialization time.
        /// </summary>
        [JsonPropertyName("operatorType")]
        public string OperatorType { get; set; } = "";

        /// <summary>
        /// Nullable: an absent or JSON null value stays null.
        /// </summary>
        [JsonPropertyName("value")]
        public string? Value { get; set; }

        /// <summary>
        /// Defaults to "And" when the property is missing from the JSON.
        /// </summary>
        [JsonPropertyName("logicalOperator")]
        public string LogicalOperator { get; set; } = "And";
    }

    /// <summary>
    /// DataSource is nullable so that no data source can be told apart from any enum value; AutoRun
    /// defaults to false.
    /// </summary>
    public class QueryBuilderParameters
    {
        public DataSourceType? DataSource { get; set; }
        public List<QueryBuilderConditionParameter> Conditions { get; set; } = new();
        public bool AutoRun { get; set; }
    }

    /// <summary>
    /// Typed counterpart of SavedCondition; LogicalOperator defaults to And like the saved form.
    /// </summary>
    public class QueryBuilderConditionParameter
    {
        public string FieldColumnName { get; set; } = "";
        public OperatorType OperatorType { get; set; }
        public string? Value { get; set; }
        public LogicalOperatorType LogicalOperator { get; set; } = LogicalOperatorType.And;
    }
}
