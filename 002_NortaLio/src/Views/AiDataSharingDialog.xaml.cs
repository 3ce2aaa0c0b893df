/*
 * Shows one window in two modes, and the constructor that is called chooses the mode. The
 * view-model constructor edits the company's automatic sharing policy and the chat limit, and
 * lists past sends. The source constructor previews a hand-picked extract of an analysis result,
 * which the user approves before it is sent. Both modes share a set of checkbox items that both
 * `_columns` and `_rows` draw from. The caller reads `Policy`/`Limit` or `Extract` once
 * `DialogResult` is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class AiDataSharingDialog : Window
{
    private sealed partial class Selection(string key, string label, bool selected) : ObservableObject
    {
        /// <summary>
        /// Holds the column key, or in extract mode the row index as an invariant-culture string.
        /// </summary>
        public string Key { get; } = key;
        public string Label { get; } = label;
        [ObservableProperty] private bool _selected = selected;
    }

    /// <summary>
    /// A non-null value marks extract-preview mode, and both `RefreshPreview` and `Accept_Click`
    /// branch on it.
    /// </summary>
    private readonly LocalAnalysisResult? _source;
    private Selection[] _columns = [];
    private Selection[] _rows = [];
    internal AiDataSharingPolicy Policy { get; private set; }
    internal AiDataSharingMode? Limit { get; private set; }
    internal AiOutboundExtract? Extract { get; private set; }

    internal AiDataSharingDialog(AiAssistantViewModel model)
    {
        InitializeComponent();
        CompanyText.Text = "Cég: " + model.SharingCompanyLabel;
        var policy = model.SharingPolicy;
        var companyOptions = System.Enum.GetValues<AiDataSharingMode>()
            .Select(mode => new ModeChoice(mode, AiAssistantViewModel.SharingModeLabel(mode))).ToArray();
        CompanyMode.ItemsSource = companyOptions;
        CompanyMode.DisplayMemberPath = "Label";
        CompanyMode.SelectedItem = companyOptions.Single(choice => choice.Mode == policy.Mode);
        ChatLimit.DisplayMemberPath = "Label";
        PopulateChatLimits(model.ChatSharingLimit);
        _columns = LocalAnalysisSession.ShareableColumns.Select(column => new Selection(column.Key, column.Label,
            column.IsAggregate ? policy.AllowedMeasures.Contains(column.Key) : policy.AllowedDimensions.Contains(column.Key))).ToArray();
        // Only automatic columns are shown, and `SelectedKeys` filters by the same lists when
        // saving.
        DimensionList.ItemsSource = _columns.Where(item => AiDataSharingPolicy.AutomaticDimensions.Contains(item.Key));
        MeasureList.ItemsSource = _columns.Where(item => AiDataSharingPolicy.AutomaticMeasures.Contains(item.Key));
        AutomaticRowLimit.Text = policy.RowLimit.ToString(CultureInfo.CurrentCulture);
        MinimumGroupSize.Text = policy.MinimumGroupSize.ToString(CultureInfo.CurrentCulture);
        RoundingDigits.Text = policy.RoundingDigits.ToString(CultureInfo.CurrentCulture);
        var disclosures = model.ReadDataDisclosures();
        // An empty history shows a single placeholder line instead of an empty list.
        Disclosures.ItemsSource = disclosures.Count == 0 ? new[] { "Még nincs rögzített küldés." } :
            disclosures.Select(item => $"{item.Timestamp.LocalDateTime:g} · {(item.IsAutomatic ? "Összesítés" : "Jóváhagyott kivonat")} · {item.RowCount} sor · {string.Join(", ", item.Fields)}").ToArray();
        AcceptButton.Content = "Mentés";
    }

    internal AiDataSharingDialog(string companyLabel, LocalAnalysisResult source)
    {
        InitializeComponent();
        _source = source;
        Title = "AI-kivonat előnézete";
        CompanyText.Text = "Cég: " + companyLabel;
        SettingsPanel.Visibility = Visibility.Collapsed;
        ExtractPanel.Visibility = Visibility.Visible;
        AcceptButton.Content = "Jóváhagyás és küldés";
        // Aggregate columns start checked and the rest start unchecked.
        _columns = source.Columns.Select(column => new Selection(column.Key, column.Label, column.IsAggregate)).ToArray();
        _rows = Enumerable.Range(0, source.Table.Rows.Count).Select(index =>
            new Selection(index.ToString(CultureInfo.InvariantCulture), PreviewRow(source, index), index < 3)).ToArray();
        ExtractColumns.ItemsSource = _columns;
        ExtractRows.ItemsSource = _rows;
        // Each checkbox toggle raises `PropertyChanged` through the generated `Selected` property,
        // so the JSON preview and the accept state are rebuilt after every change.
        foreach (var item in _columns.Concat(_rows)) item.PropertyChanged += (_, _) => RefreshPreview();
        RefreshPreview();
    }

    private static string PreviewRow(LocalAnalysisResult source, int index)
    {
        // Shows only the first three cell values, and each value is cut to 50 characters plus an
        // ellipsis, so a 60-character value becomes its first 50 characters followed by "…".
        var values = source.Table.Rows[index].ItemArray.Take(3)
            .Select(value => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "")
            .Select(value => value.Length <= 50 ? value : value[..50] + "…");
        // The row number is 1-based, so index 0 is labelled "1. sor".
        return $"{index + 1}. sor · {string.Join(" · ", values)}";
    }

    private sealed record ModeChoice(AiDataSharingMode? Mode, string Label);

    private void CompanyMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (AutomaticPanel is null || ChatLimit is null) return;
        // Passes the current chat-limit choice back in, so it survives the rebuild of the option
        // list where it still exists.
        PopulateChatLimits((ChatLimit.SelectedItem as ModeChoice)?.Mode);
    }

    private void PopulateChatLimits(AiDataSharingMode? preferred)
    {
        // The automatic-settings panel shows only when the company mode is `AllowedAggregates`,
        // and a missing selection counts as the enum default.
        AutomaticPanel.Visibility = ((CompanyMode.SelectedItem as ModeChoice)?.Mode ?? default) == AiDataSharingMode.AllowedAggregates
            ? Visibility.Visible : Visibility.Collapsed;
        // `AllowedAggregates` is not offered as a chat limit, and a null "company default" entry
        // is placed first.
        var options = System.Enum.GetValues<AiDataSharingMode>().Where(limit => limit != AiDataSharingMode.AllowedAggregates)
            .Select(limit => new ModeChoice(limit, AiAssistantViewModel.SharingModeLabel(limit)))
            .Prepend(new ModeChoice(null, "Céges alapbeállítás")).ToArray();
        ChatLimit.ItemsSource = options;
        // An unmatched preference, for example null, falls back to `options[0]`, which is the
        // company-default entry.
        ChatLimit.SelectedItem = options.FirstOrDefault(option => option.Mode == preferred) ?? options[0];
    }

    private void RefreshPreview()
    {
        if (_source is null) return;
        // Collects the positions of the selected rows, which are passed to `BuildApproved` as row
        // indices.
        var rows = _rows.Select((row, index) => (row, index)).Where(item => item.row.Selected).Select(item => item.index).ToArray();
        // Selecting more than `MaxApprovedRows` rows yields no extract without calling
        // `BuildApproved`, and a null result from the builder is handled the same way.
        Extract = rows.Length > AiDataSharingPolicy.MaxApprovedRows ? null : AiOutboundExtract.BuildApproved(_source,
            _columns.Where(item => item.Selected).Select(item => item.Key), AiDataSharingPolicy.MaxApprovedRows, rows);
        ExtractPreview.Text = Extract?.Json ?? "";
        AcceptButton.IsEnabled = Extract is not null;
        ValidationText.Text = Extract is null
            ? "Válasszon legalább egy oszlopot és 1–25 sort a méretkorláton belül." : "";
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        if (_source is not null)
        {
            // In extract mode, Accept closes the window only while a valid extract exists.
            if (Extract is not null) DialogResult = true;
            return;
        }
        // The inputs are parsed with the current culture, and the row limit must be
        // 1..`MaxAutomaticRows`, the group size within the support bounds, and the rounding 0–2
        // digits.
        if (!int.TryParse(AutomaticRowLimit.Text, out var rowLimit) || rowLimit is < 1 or > AiDataSharingPolicy.MaxAutomaticRows
            || !int.TryParse(MinimumGroupSize.Text, out var minimum) || minimum is < AiDataSharingPolicy.MinimumSupport or > AiDataSharingPolicy.MaximumSupport
            || !int.TryParse(RoundingDigits.Text, out var digits) || digits is < 0 or > 2)
        {
            ValidationText.Text = "Ellenőrizze a sorlimitet, a minimális bizonylatszámot és a kerekítést.";
            return;
        }
        Policy = new AiDataSharingPolicy
        {
            Mode = (CompanyMode.SelectedItem as ModeChoice)?.Mode ?? default,
            AllowedDimensions = SelectedKeys(AiDataSharingPolicy.AutomaticDimensions),
            AllowedMeasures = SelectedKeys(AiDataSharingPolicy.AutomaticMeasures),
            RowLimit = rowLimit, MinimumGroupSize = minimum, RoundingDigits = digits
        };
        // A null value means the chat follows the company default.
        Limit = (ChatLimit.SelectedItem as ModeChoice)?.Mode;
        DialogResult = true;
    }

    private string[] SelectedKeys(IReadOnlyList<string> allowed) =>
        _columns.Where(item => item.Selected && allowed.Contains(item.Key)).Select(item => item.Key).ToArray();
}
