/*
 * Wraps one result row as a column-name-to-value dictionary for a selectable lookup list.
 * LookupValue is fixed at construction from the named column, and IsSelected is the only property
 * that raises change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NortaLio.Views
{
    public class QueryFieldLookupRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public QueryFieldLookupRow(Dictionary<string, object?> values, string valueColumnName)
        {
            Values = values;
            // This is computed once, so later changes to Values do not refresh LookupValue. A
            // missing column or a null value gives an empty string.
            LookupValue = GetDisplayValue(valueColumnName);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Dictionary<string, object?> Values { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the current value again raises no PropertyChanged event.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public string LookupValue { get; }

        public object? this[string columnName]
        {
            get
            {
                // An unknown column returns null instead of throwing KeyNotFoundException.
                return Values.TryGetValue(columnName, out var value) ? value : null;
            }
        }

        public string GetDisplayValue(string columnName)
        {
            return Values.TryGetValue(columnName, out var value) ? (Convert.ToString(value) ?? string.Empty) : string.Empty;
        }
    }
}
