/*
 * Represents one sampled MUS item with its value, its cumulative position, display strings and an
 * audited amount that is entered later. Difference is the item value minus the audited amount, and
 * DifferenceDisplay and DifferenceStyle are derived from it. Setters that raise change
 * notifications also notify the computed properties that depend on them, so bound views refresh;
 * plain auto-properties raise no notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NortaLio.Models
{
    public partial class MusSampleItem : ObservableObject
    {
        public long Id { get; set; }
        public long SampleId { get; set; }
        public int ItemIndex { get; set; }
        public string? GroupKey { get; set; }
        private string? _reportingKey;
        public string? ReportingKey
        {
            get => _reportingKey;
            set => SetProperty(ref _reportingKey, value);
        }

        private string? _identifierValue;
        public string? IdentifierValue
        {
            get => _identifierValue;
            // IdentifierValueDisplay is computed, so it has to be notified explicitly, and only
            // when SetProperty reports an actual change.
            set { if (SetProperty(ref _identifierValue, value)) OnPropertyChanged(nameof(IdentifierValueDisplay)); }
        }

        public int? RowIndex { get; set; }
        public decimal ItemValue { get; set; }
        public decimal CumulativeValue { get; set; }

        // Rendezett populáción számított akkumulált statisztika
        public double CumulativeProgressPct { get; set; }
        public double CumulativeBarWidth { get; set; }
        public string CumulativeValueDisplay => $"{CumulativeValue:N0}";
        public string? AuditNote { get; set; }
        public bool IsCertaintyItem { get; set; }

        /// <summary>
        /// Setting AuditedAmount also notifies Difference and its two display strings, because all
        /// three are computed from it.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference)), NotifyPropertyChangedFor(nameof(DifferenceDisplay)), NotifyPropertyChangedFor(nameof(DifferenceStyle))]
        private decimal? _auditedAmount;

        public decimal? Difference
        {
            get
            {
                if (AuditedAmount == null) { return null; }
                // Example: ItemValue 1000 with AuditedAmount 900 gives 100, styled "Positive".
                // Without an audited amount the result is null, styled "None".
                return ItemValue - AuditedAmount.Value;
            }
        }

        #region formázott megjelenítési propertyk
        /// <summary>
        /// ItemIndex is zero-based, so index 0 is shown as "1.".
        /// </summary>
        public string SorszamDisplay => $"{ItemIndex + 1}.";

        /// <summary>GroupKeyDisplay – a GroupKey propertyre épül; ha nincs GroupKey érték, "#RowIndex"-re (vagy a sorszámra) esik vissza.</summary>
        public string GroupKeyDisplay => GroupKey ?? $"#{RowIndex ?? (ItemIndex + 1)}";

        /// <summary>
        /// A null, empty or whitespace identifier is shown as a dash.
        /// </summary>
        public string IdentifierValueDisplay =>
            string.IsNullOrWhiteSpace(IdentifierValue)
                ? "–"
                : IdentifierValue!;

        public string ItemValueDisplay => $"{ItemValue:N0}";

        public string CertaintyDisplay => IsCertaintyItem ? "⚠\uFE0F Biztos" : string.Empty;

        public string DifferenceDisplay => Difference?.ToString("N0") ?? string.Empty;

        /// <summary>
        /// Szemantikus stílus-kulcs a táblázat stílus-triggereihez.
        /// </summary>
        public string DifferenceStyle =>
            Difference switch
            {
                > 0 => "Positive",
                < 0 => "Negative",
                0 => "Zero",
                _ => "None"
            };
        #endregion
    }
}
