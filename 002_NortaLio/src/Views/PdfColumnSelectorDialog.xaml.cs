/*
 * Lets the user choose which columns are selected and in what order, editing the items of the
 * caller's collection directly. The constructor snapshots each item's selection and order for
 * Reset, subscribes to IsSelected changes so the counters stay current, and binds the live
 * collection to the list box. The move buttons renumber Order to match list position. Reset and
 * loading a saved JSON file copy Order values back in and then re-sort the collection by them.
 * Confirming requires at least one selected column; SelectedColumns then yields the selected items
 * sorted by Order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NortaLio.Views;

/// <summary>
/// Konfiguráció JSON export struktúra
/// </summary>
public class ColumnConfiguration
{
    [JsonPropertyName("savedDate")]
    public DateTime SavedDate { get; set; }

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; set; } = "";

    /// <summary>
    /// Loading treats a missing, null or empty list as an invalid file and changes nothing.
    /// </summary>
    [JsonPropertyName("columns")]
    public List<SavedColumnItem> Columns { get; set; } = new();
}

/// <summary>
/// Mentett oszlop elem JSON export-hoz
/// </summary>
public class SavedColumnItem
{
    /// <summary>
    /// TechnicalName is the key used by both Reset and Load to match entries to current columns;
    /// DisplayName is written but ignored when loading.
    /// </summary>
    [JsonPropertyName("technicalName")]
    public string TechnicalName { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("isSelected")]
    public bool IsSelected { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }
}

/// <summary>
/// PDF Oszlopkiválasztó Dialog - Egyedi checkbox-os UI logikával
/// </summary>
public partial class PdfColumnSelectorDialog : Window
{
    /// <summary>
    /// This is the caller's own collection, not a copy, so every selection, order and position
    /// change made here is visible to the caller, including after Cancel.
    /// </summary>
    private ObservableCollection<PdfColumnItem> _columns;
    /// <summary>
    /// Holds new objects rather than references, so later edits to the live items leave this
    /// snapshot intact; only Reset reads it.
    /// </summary>
    private ObservableCollection<PdfColumnItem> _originalColumns;

    public ObservableCollection<PdfColumnItem> SelectedColumns 
    { 
        get 
        { 
            // Sorts by Order, not by list position, and builds a fresh collection on each read.
            // Example: A(0, selected), B(1), C(2, selected) gives A, C. Because OrderBy is stable,
            // duplicate Order values keep their list order.
            return new ObservableCollection<PdfColumnItem>(
                _columns.Where(c => c.IsSelected).OrderBy(c => c.Order)
            );
        } 
    }

    public PdfColumnSelectorDialog(ObservableCollection<PdfColumnItem> columns)
    {
        InitializeComponent();
        
        _columns = columns;
        
        // Mentsük az eredeti beállításokat visszaállításhoz
        _originalColumns = new ObservableCollection<PdfColumnItem>(
            columns.Select(c => new PdfColumnItem
            {
                DisplayName = c.DisplayName,
                TechnicalName = c.TechnicalName,
                IsSelected = c.IsSelected,
                Order = c.Order
            })
        );

        // Event subscription minden oszlopra
        foreach (var column in _columns)
        {
            // Checkbox bindings change IsSelected on the items, so this subscription is what keeps
            // the counters in step with clicks in the list.
            column.PropertyChanged += Column_PropertyChanged;
        }

        columnsListBox.ItemsSource = _columns;
        UpdateCounters();
    }

    private void Column_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Order changes do not affect either count, so only IsSelected triggers a recount.
        if (e.PropertyName == nameof(PdfColumnItem.IsSelected))
        {
            UpdateCounters();
        }
    }

    private void UpdateCounters()
    {
        var selectedCount = _columns.Count(c => c.IsSelected);
        var totalCount = _columns.Count;
        
        txtSelectedCount.Text = selectedCount.ToString();
        txtTotalCount.Text = totalCount.ToString();
    }

    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in _columns)
        {
            // Each actual change also recounts through Column_PropertyChanged, so counters refresh
            // once per changed item and once more below.
            column.IsSelected = true;
        }
        UpdateCounters();
    }

    private void BtnDeselectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var column in _columns)
        {
            column.IsSelected = false;
        }
        UpdateCounters();
    }

    private void BtnToggleSelection_Click(object sender, RoutedEventArgs e)
    {
        // InvertSelection funkciót valósítjuk meg
        foreach (var column in _columns)
        {
            // Inverts each item independently: with 2 of 5 selected, the result has the other 3
            // selected.
            column.IsSelected = !column.IsSelected;
        }
        UpdateCounters();
    }

    private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry its row's PdfColumnItem; clicks from any other sender or Tag
        // are ignored.
        if (sender is Button button && button.Tag is PdfColumnItem item)
        {
            var currentIndex = _columns.IndexOf(item);
            // The top item, at index 0, stays put. An item that is not found gives -1 and also
            // fails this test.
            if (currentIndex > 0)
            {
                _columns.Move(currentIndex, currentIndex - 1);
                
                // Frissítjük az Order értékeket
                for (int i = 0; i < _columns.Count; i++)
                {
                    // Rewrites every Order to equal its position. Moving the item at index 2 up
                    // makes it Order 1 and the displaced item Order 2. This also closes any gaps
                    // or duplicates left by a loaded file.
                    _columns[i].Order = i;
                }
            }
        }
    }

    private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PdfColumnItem item)
        {
            var currentIndex = _columns.IndexOf(item);
            // The last item cannot move further down.
            if (currentIndex < _columns.Count - 1)
            {
                _columns.Move(currentIndex, currentIndex + 1);
                
                // Frissítjük az Order értékeket
                for (int i = 0; i < _columns.Count; i++)
                {
                    _columns[i].Order = i;
                }
            }
        }
    }

    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("Biztosan vissza szeretné állítani az eredeti beállításokat?",
            "Visszaállítás megerősítése", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Visszaállítjuk az eredeti állapotokat
            foreach (var column in _columns)
            {
                // Matches by TechnicalName, so a column with no snapshot entry keeps its current
                // selection and order.
                var original = _originalColumns.FirstOrDefault(o => o.TechnicalName == column.TechnicalName);
                if (original != null)
                {
                    column.IsSelected = original.IsSelected;
                    column.Order = original.Order;
                }
            }

            // Frissítjük a sorrendet
            var sortedColumns = _columns.OrderBy(c => c.Order).ToList();
            // ToList above materializes the sorted order before Clear; a lazy OrderBy would
            // otherwise enumerate the emptied collection. The same item objects are re-added, so
            // their event subscriptions remain.
            _columns.Clear();
            foreach (var column in sortedColumns)
            {
                _columns.Add(column);
            }

            // Újra bind-oljuk a ListBox-ot
            columnsListBox.ItemsSource = null;
            // Setting ItemsSource to null and back forces the list box to rebuild its rows from
            // the re-sorted collection.
            columnsListBox.ItemsSource = _columns;
            
            UpdateCounters();
        }
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Ellenőrizzük, hogy legalább egy oszlop ki van-e választva
        if (!_columns.Any(c => c.IsSelected))
        {
            // The dialog stays open until at least one column is selected.
            MessageBox.Show("Kérem válasszon ki legalább egy oszlopot az exportáláshoz!", 
                "Nincs kiválasztott oszlop", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// CheckBox változás eseménykezelője
    /// </summary>
    private void ColumnCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Recounting is idempotent, so overlapping with the PropertyChanged handler only repeats
        // the same result.
        UpdateCounters();
    }

    /// <summary>
    /// Oszlopkonfiguráció mentése JSON fájlba
    /// </summary>
    private void BtnSaveConfiguration_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The suggested name embeds the local time to the second, so two saves within one
            // second propose the same name.
            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Oszlopkonfiguráció (*.awcolumns)|*.awcolumns",
                FileName = $"Oszlopok_{DateTime.Now:yyyy-MM-dd_HHmmss}.awcolumns",
                Title = "Oszlopkonfiguráció mentése"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                // Saves every column, selected or not, in the current list order with its Order
                // value. AppVersion falls back to "1.0.0" when the assembly has no version, and
                // loading never checks it.
                var configuration = new ColumnConfiguration
                {
                    SavedDate = DateTime.Now,
                    AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                    Columns = _columns.Select(c => new SavedColumnItem
                    {
                        TechnicalName = c.TechnicalName,
                        DisplayName = c.DisplayName,
                        IsSelected = c.IsSelected,
                        Order = c.Order
                    }).ToList()
                };

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                var json = JsonSerializer.Serialize(configuration, options);
                // Overwrites any existing file. Encoding.UTF8 adds a byte order mark, which the
                // UTF-8 read in Load strips before parsing.
                File.WriteAllText(saveFileDialog.FileName, json, Encoding.UTF8);

                MessageBox.Show($"Az oszlopkonfiguráció sikeresen mentve!\n\nFájl: {saveFileDialog.FileName}\nOszlopok száma: {configuration.Columns.Count}", 
                    "Mentés sikeres", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any failure in the dialog, serialization or write is only reported; no column state
            // is touched.
            MessageBox.Show("Hiba történt a konfiguráció mentése során:\n\n" + ex.Message, 
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Oszlopkonfiguráció betöltése JSON fájlból
    /// </summary>
    private void BtnLoadConfiguration_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Oszlopkonfiguráció (*.awcolumns)|*.awcolumns|Minden fájl (*.*)|*.*",
                Title = "Oszlopkonfiguráció betöltése"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Checks again that the file exists before reading it, in case it has been removed
                // since it was picked.
                if (!File.Exists(openFileDialog.FileName))
                {
                    MessageBox.Show("A kiválasztott fájl nem található!", 
                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var json = File.ReadAllText(openFileDialog.FileName, Encoding.UTF8);
                // Default options match property names to the JsonPropertyName values
                // case-sensitively. A literal JSON null yields null, and malformed JSON throws
                // JsonException.
                var configuration = JsonSerializer.Deserialize<ColumnConfiguration>(json);

                if (configuration == null || configuration.Columns == null || configuration.Columns.Count == 0)
                {
                    MessageBox.Show("A fájl nem tartalmaz érvényes oszlopkonfigurációt!", 
                        "Érvénytelen fájl", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Alkalmazzuk a betöltött konfigurációt
                int appliedCount = 0;
                int skippedCount = 0;

                // Each saved entry goes to the first current column with the same TechnicalName
                // and is copied verbatim; unmatched entries only count as skipped. Current columns
                // absent from the file keep their values, so their Order may collide with loaded
                // ones. Example: a file with A and X against current A, B, C applies 1 and skips
                // 1.
                foreach (var savedColumn in configuration.Columns)
                {
                    // Parosítás technikai név alapján
                    var matchingColumn = _columns.FirstOrDefault(c => c.TechnicalName == savedColumn.TechnicalName);
                    
                    if (matchingColumn != null)
                    {
                        matchingColumn.IsSelected = savedColumn.IsSelected;
                        matchingColumn.Order = savedColumn.Order;
                        appliedCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }
                }

                // Rendezés Order szerint és újra bind-olás
                var sortedColumns = _columns.OrderBy(c => c.Order).ToList();
                // OrderBy is stable, so columns with equal Order keep their prior relative
                // position. Orders are not renumbered here, so gaps from the file remain until a
                // move button rewrites them.
                _columns.Clear();
                foreach (var column in sortedColumns)
                {
                    _columns.Add(column);
                }

                // Frissítjük a UI-t
                columnsListBox.ItemsSource = null;
                columnsListBox.ItemsSource = _columns;
                UpdateCounters();

                var message = $"Oszlopkonfiguráció betöltve!\n\nBetöltött oszlopok: {appliedCount}";
                // Any skipped entry turns the result message into a warning that lists the skip
                // count.
                if (skippedCount > 0)
                {
                    message += $"\nKihagyott oszlopok: {skippedCount}\n\n(Néhány oszlop nem található az aktuális adatforrásban)";
                }

                MessageBox.Show(message, "Betöltés sikeres", MessageBoxButton.OK, 
                    skippedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }
        catch (JsonException jsonEx)
        {
            // This catch must precede the general one, since C# requires the more specific
            // exception first; it covers malformed JSON and wrongly typed values.
            MessageBox.Show("A fájl formátuma érvénytelen!\n\n" + jsonEx.Message, 
                "Érvénytelen fájl", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Hiba történt a konfiguráció betöltése során:\n\n" + ex.Message, 
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// PDF Oszlop elem - checkbox binding-hoz
/// </summary>
public class PdfColumnItem : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;
    private int _order;

    /// <summary>
    /// These two properties raise no change notification, so changing them after binding does not
    /// update the list.
    /// </summary>
    public string DisplayName { get; set; } = "";
    public string TechnicalName { get; set; } = "";
    
    public bool IsSelected 
    { 
        get => _isSelected;
        set 
        { 
            // Notifies only on an actual change, so assigning the same value does not trigger the
            // dialog's recount.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
    
    public int Order 
    { 
        get => _order;
        set 
        { 
            if (_order != value)
            {
                _order = value;
                OnPropertyChanged(nameof(Order));
            }
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        // With no subscribers, raising the event is a no-op because of the null-conditional call.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
