using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Helpers;

namespace NortaLio.Views
{
    /// <summary>
    /// Dialógus ablak lekérdezés eredmény mentéséhez
    /// </summary>
    public partial class SaveQueryResultDialog : Window
    {
        /// <summary>
        /// Mentendő név
        /// </summary>
        public string QueryName { get; private set; } = string.Empty;

        /// <summary>
        /// Megjegyzés
        /// </summary>
        public string Description { get; private set; } = string.Empty;

        /// <summary>
        /// Címkék (vesszővel elválasztva)
        /// </summary>
        public string Tags { get; private set; } = string.Empty;

        /// <summary>
        /// Érték oszlop neve (technikai név, pl. "HUF érték")
        /// ⚠️ FONTOS: Ez opcionális - csak akkor van megadva, ha a user kifejezetten kiválasztotta
        /// </summary>
        public string? ValueColumnName { get; private set; }

        /// <summary>
        /// Csoportosítási oszlop neve (technikai név, pl. "Megnevezés")
        /// ⚠️ FONTOS: Ez opcionális - csak akkor van megadva, ha a user kifejezetten kiválasztotta
        /// </summary>
        public string? GroupByColumnName { get; private set; }

        /// <summary>
        /// Adatforrás típus
        /// </summary>
        public DataSourceType DataSourceType { get; set; }

        /// <summary>
        /// Elérhető oszlopok listája (technikai nevek)
        /// Ha nincs megadva, akkor a mezőlista-definíciókból szerezzük meg
        /// </summary>
        public List<string>? AvailableColumns { get; set; }

        /// <summary>
        /// Adatbázis elérési útja (szerkesztéshez kell)
        /// </summary>
        public string? DatabasePath { get; set; }

        /// <summary>
        /// Szerkesztés mód
        /// </summary>
        public bool IsEditMode { get; set; }

        /// <summary>
        /// Meglévő mentés ID-ja (szerkesztés esetén)
        /// </summary>
        public long? ExistingQueryId { get; set; }

        /// <summary>
        /// Meglévő mentés neve (szerkesztés esetén)
        /// </summary>
        public string? ExistingName { get; set; }

        /// <summary>
        /// Meglévő mentés leírása (szerkesztés esetén)
        /// </summary>
        public string? ExistingDescription { get; set; }

        /// <summary>
        /// Meglévő érték oszlop (szerkesztés esetén)
        /// </summary>
        public string? ExistingValueColumn { get; set; }

        /// <summary>
        /// Meglévő csoportosítási oszlop (szerkesztés esetén)
        /// </summary>
        public string? ExistingGroupByColumn { get; set; }

        /// <summary>
        /// Meglévő címkék (szerkesztés esetén)
        /// </summary>
        public string? ExistingTags { get; set; }

        /// <summary>
        /// Meglévő mentett nevek (dictionary: név -> ID)
        /// </summary>
        private Dictionary<string, long> _savedQueryIds = new();

        /// <summary>
        /// Creates an empty dialog; the caller sets DataSourceType, DatabasePath, AvailableColumns
        /// and the edit-mode properties before showing it, because every one of them is read only
        /// in the Loaded handler.
        /// </summary>
        public SaveQueryResultDialog()
        {
            InitializeComponent();
            
            // The combo boxes are filled in Loaded rather than here, so that properties assigned
            // after construction are already set when they are read.
            this.Loaded += SaveQueryResultDialog_Loaded;
        }

        /// <summary>
        /// Order matters: the name list loads first, then both column boxes get their placeholder
        /// and items, and only then are edit-mode values selected, since the selection looks items
        /// up by technical name and finds nothing in an empty box.
        /// </summary>
        private void SaveQueryResultDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Adatforrás info megjelenítése
            txtDataSourceInfo.Text = DataSourceType switch
            {
                DataSourceType.AuditXML => "📒 AuditXML (Főkönyv)",
                DataSourceType.NAVHeader => "🧾 NAV Online Számlák (Fejléc)",
                DataSourceType.NAVFull => "🧾 NAV Online Számlák (Tételes)",
                DataSourceType.ImportedTable => "📥 Importált Excel tábla",
                _ => "📊 Adatforrás"
            };

            // Mentett lekérdezés nevek betöltése
            LoadSavedQueryNames();

            // Adatforrásnak megfelelő mezők definíciója (magyarul → technikai név mapping)
            List<QueryField> queryFields = DataSourceType switch
            {
                DataSourceType.AuditXML => QueryFieldDefinitions.GetAuditXmlFields(),
                DataSourceType.NAVHeader => QueryFieldDefinitions.GetNavHeaderFields(),
                DataSourceType.NAVFull => QueryFieldDefinitions.GetNavFullFields(),
                DataSourceType.ImportedTable => new List<QueryField>(), // Üres, külön kezeljük
                _ => new List<QueryField>()
            };

            // Magyarul → technikai név mapping dictionary
            var displayNames = queryFields.ToDictionary(f => f.ColumnName, f => f.DisplayName);

            // Mindkét ComboBox-hoz hozzáadjuk az "Nincs kiválasztva" opciót (üres érték)
            cmbValueColumn.Items.Add(new ColumnDisplayItem { TechnicalName = "", DisplayName = "-- Nincs kiválasztva --" });
            // Index 0 is always the "none" placeholder with an empty technical name; BtnSave_Click
            // relies on this and treats any index of 0 or below as no column.
            cmbValueColumn.SelectedIndex = 0;
            
            cmbGroupByColumn.Items.Add(new ColumnDisplayItem { TechnicalName = "", DisplayName = "-- Nincs kiválasztva --" });
            cmbGroupByColumn.SelectedIndex = 0;

            // Ha van AvailableColumns (ImportedTable esetén be van töltve), akkor ezeket használjuk
            if (DataSourceType == DataSourceType.ImportedTable && AvailableColumns != null && AvailableColumns.Count > 0)
            {
                // ImportedTable esetén: összes oszlop elérhető mindkét ComboBox-ban
                foreach (var technicalName in AvailableColumns)
                {
                    // For an imported table every column goes into both boxes and the display name
                    // is the technical name, because the definition list for this source is empty
                    // and gives no mapping.
                    cmbValueColumn.Items.Add(new ColumnDisplayItem { TechnicalName = technicalName, DisplayName = technicalName });
                    cmbGroupByColumn.Items.Add(new ColumnDisplayItem { TechnicalName = technicalName, DisplayName = technicalName });
                }
            }
            else if (AvailableColumns != null && AvailableColumns.Count > 0)
            {
                // Van AvailableColumns lista (SaveDialog-ban átadtuk)
                // Érték oszlop: csak Összeg típusú mezők (technikai név szerint szűrünk)
                var valueColumns = AvailableColumns
                    .Where(col => col.Contains("osszeg", StringComparison.OrdinalIgnoreCase) ||
                                  col.Contains("amount", StringComparison.OrdinalIgnoreCase) ||
                                  col.Contains("alap", StringComparison.OrdinalIgnoreCase) ||
                                  col.Contains("price", StringComparison.OrdinalIgnoreCase) ||
                                  col.Contains("value", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(col => col)
                    .ToList();

                // Value columns are chosen by substring, so a name such as "partner_value" shows
                // up here even if it is not an amount; the list is sorted by technical name, not
                // by display name.
                foreach (var technicalName in valueColumns)
                {
                    // Magyar név keresése dictionary-ben
                    var displayName = displayNames.ContainsKey(technicalName) 
                        ? displayNames[technicalName] 
                        : technicalName;
                    // A column with no field definition appears under its technical name, so the
                    // entry is still listed and selectable.
                    cmbValueColumn.Items.Add(new ColumnDisplayItem { TechnicalName = technicalName, DisplayName = displayName });
                }

                // Csoportosítási oszlop: bizonylat azonosító + partner + pénznem + időszak + napló
                var groupByColumnTechnicalNames = AvailableColumns
                    .Where(col => 
                        // Bizonylat-azonosítás: bizonylatszám, bizonylat ID
                        col.Contains("bizszam", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("invoice_number", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("bizid", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("invoice_id", StringComparison.OrdinalIgnoreCase) ||
                        
                        // Partner / Számlakibocsátó
                        col.Contains("partner", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("puazo", StringComparison.OrdinalIgnoreCase) ||
                        
                        // Pénznem (FONTOS: nem egyszerűsíthető Összeg-re, mert devosszeg különböző devnem-mel!)
                        col.Contains("devnem", StringComparison.OrdinalIgnoreCase) ||
                        
                        // Időszak / Napló
                        col.Contains("idoszak", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("naplo", StringComparison.OrdinalIgnoreCase) ||
                        
                        // NAV számla specifikus
                        col.Contains("supplier", StringComparison.OrdinalIgnoreCase) ||
                        col.Contains("customer", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(col => col)
                    .ToList();

                // One column can match several keywords, but Where yields it only once, so it
                // never appears twice in this box.
                foreach (var technicalName in groupByColumnTechnicalNames)
                {
                    // Magyar név keresése dictionary-ben
                    var displayName = displayNames.ContainsKey(technicalName) 
                        ? displayNames[technicalName] 
                        : technicalName;
                    cmbGroupByColumn.Items.Add(new ColumnDisplayItem { TechnicalName = technicalName, DisplayName = displayName });
                }
            }
            else
            {
                // Nincs AvailableColumns lista -> használjuk az alapértelmezett mezőlista technikai neveit
                if (DataSourceType == DataSourceType.AuditXML) // AuditXML
                {
                    // Érték oszlopok: csak Összeg típusú mezők
                    AddColumnItem(cmbValueColumn, "osszeg", displayNames);
                    // This fallback runs when AvailableColumns is null or empty; the fixed names
                    // are added even if the current result does not contain them.
                    AddColumnItem(cmbValueColumn, "devosszeg", displayNames);
                    AddColumnItem(cmbValueColumn, "afaalap", displayNames);

                    // Csoportosítási oszlopok
                    AddColumnItem(cmbGroupByColumn, "bizszam", displayNames); // Bizonylat
                    // Items here keep the listed order and are not sorted, unlike the filtered
                    // branch above.
                    AddColumnItem(cmbGroupByColumn, "partner_adoszam", displayNames); // Partner adóazonosító
                    AddColumnItem(cmbGroupByColumn, "partner_kod", displayNames); // Partner kód
                    AddColumnItem(cmbGroupByColumn, "puazo", displayNames); // PÜ számlakibocsátó
                    AddColumnItem(cmbGroupByColumn, "devnem", displayNames); // Devizanem
                    AddColumnItem(cmbGroupByColumn, "idoszak_kod", displayNames); // Időszak
                    AddColumnItem(cmbGroupByColumn, "naplo_kod", displayNames); // Napló/Forrás
                }
                else if (DataSourceType == DataSourceType.NAVHeader) // NAV Fejléc
                {
                    // Érték oszlopok: NAV fejléc összegzett összegei
                    AddColumnItem(cmbValueColumn, "invoice_net_amount_huf", displayNames);
                    // NAVFull, ImportedTable without columns and any unknown source all fall to
                    // the last else branch and get the NAV line-item names.
                    AddColumnItem(cmbValueColumn, "invoice_vat_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "invoice_gross_amount_huf", displayNames);

                    // Csoportosítási oszlopok
                    AddColumnItem(cmbGroupByColumn, "invoice_number", displayNames); // Bizonylat
                    AddColumnItem(cmbGroupByColumn, "supplier_tax_number", displayNames); // Kibocsátó adószám
                    AddColumnItem(cmbGroupByColumn, "customer_tax_number", displayNames); // Vevő adószám
                }
                else // NAV Tételes is
                {
                    // Érték oszlopok: NAV tételes számlák összegei (fejléc + tétel)
                    AddColumnItem(cmbValueColumn, "invoice_net_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "invoice_vat_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "invoice_gross_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "line_net_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "line_vat_amount_huf", displayNames);
                    AddColumnItem(cmbValueColumn, "line_gross_amount_huf", displayNames);

                    // Csoportosítási oszlopok
                    AddColumnItem(cmbGroupByColumn, "invoice_number", displayNames); // Bizonylat
                    AddColumnItem(cmbGroupByColumn, "supplier_tax_number", displayNames); // Szállító adószám
                    AddColumnItem(cmbGroupByColumn, "customer_tax_number", displayNames); // Vevő adószám
                }
            }

            // Szerkesztés módban: meglévő értékek kitöltése
            if (IsEditMode)
            {
                Title = "✏️ Lekérdezés szerkesztése";
                if (txtHeaderTitle != null)
                {
                    txtHeaderTitle.Text = "✏️ Lekérdezés szerkesztése";
                }
                if (txtHeaderSubtitle != null)
                {
                    txtHeaderSubtitle.Text = "Módosítsa a mentett lekérdezés metaadatait (név nem változtatható)";
                }

                // Név kitöltése és letiltása
                if (!string.IsNullOrEmpty(ExistingName))
                {
                    // In edit mode the name is fixed and disabled; if ExistingName is empty the
                    // box stays editable and the save would fall back to whatever the user types.
                    cmbName.Text = ExistingName;
                    cmbName.IsReadOnly = true;
                    cmbName.IsEnabled = false; // Letiltjuk a módosítást
                    
                    // Az "Elérhető nevek" választó eseménykezelőjét is le kell állítani szerkesztés módban
                    cmbName.SelectionChanged -= CmbName_SelectionChanged;
                    
                    // Hint label módosítása
                    if (txtNameHint != null)
                    {
                        txtNameHint.Text = "ℹ️ Szerkesztés módban a név nem változtatható meg.";
                        txtNameHint.Foreground = System.Windows.Media.Brushes.Orange;
                    }
                }

                // Megjegyzés kitöltése
                if (!string.IsNullOrEmpty(ExistingDescription))
                {
                    txtDescription.Text = ExistingDescription;
                }

                // Címkék kitöltése
                if (!string.IsNullOrEmpty(ExistingTags))
                {
                    txtTags.Text = ExistingTags;
                }

                // Érték oszlop kiválasztása (technikai név alapján keresünk ComboBox-ban)
                if (!string.IsNullOrEmpty(ExistingValueColumn))
                {
                    // A saved column that is missing from the current list leaves the placeholder
                    // selected, and saving then clears that column to null.
                    for (int i = 0; i < cmbValueColumn.Items.Count; i++)
                    {
                        if (cmbValueColumn.Items[i] is ColumnDisplayItem item && 
                            item.TechnicalName == ExistingValueColumn)
                        {
                            cmbValueColumn.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // Csoportosítási oszlop kiválasztása (technikai név alapján keresünk ComboBox-ban)
                if (!string.IsNullOrEmpty(ExistingGroupByColumn))
                {
                    for (int i = 0; i < cmbGroupByColumn.Items.Count; i++)
                    {
                        if (cmbGroupByColumn.Items[i] is ColumnDisplayItem item && 
                            item.TechnicalName == ExistingGroupByColumn)
                        {
                            cmbGroupByColumn.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // Megjegyzés mező fókusz (név már ki van töltve)
                txtDescription.Focus();
            }
            else
            {
                // Fókusz a név mezőre (új mentésnél)
                cmbName.Focus();
            }
        }

        /// <summary>
        /// Helper metódus: hozzáad egy COLUMN elemet a ComboBox-hoz
        /// </summary>
        private void AddColumnItem(ComboBox comboBox, string technicalName, Dictionary<string, string> displayNames)
        {
            // Magyar név keresése dictionary-ben (ha nem található, használjuk a technikai nevet)
            var displayName = displayNames.ContainsKey(technicalName) 
                ? displayNames[technicalName] 
                : technicalName;
            // The ColumnDisplayItem pairs the name shown to the user with the technical name; the
            // technical name is the value that gets saved.
            comboBox.Items.Add(new ColumnDisplayItem { TechnicalName = technicalName, DisplayName = displayName });
        }

        /// <summary>
        /// Mentett lekérdezés nevek betöltése az adatbázisból
        /// </summary>
        private void LoadSavedQueryNames()
        {
            // With no database path the name list and the id map stay empty, so overwrite
            // confirmation and selecting an existing name both do nothing.
            if (string.IsNullOrEmpty(DatabasePath))
                return;

            // Any error during loading is swallowed, which leaves a partly filled or empty name
            // list without telling the user.
            try
            {
                var savedQueryService = new SavedQueryResultService();
                var queryResults = savedQueryService.ListSavedQueryResults(DatabasePath, DataSourceType);

                // Dictionary kitöltése (név -> ID)
                _savedQueryIds.Clear();
                // Clearing the items can raise SelectionChanged with no selected item;
                // CmbName_SelectionChanged returns early in that case.
                cmbName.Items.Clear();

                foreach (var result in queryResults)
                {
                    cmbName.Items.Add(result.Name);
                    // If two entries share a name, the later id wins, while the name is still
                    // listed twice in the box.
                    _savedQueryIds[result.Name] = result.Id;
                }
            }
            catch 
            { 
                // Silent fail - ha nem tudjuk betölteni a neveket, akkor csak folytatjuk
            }
        }

        /// <summary>
        /// Elérhető nevek változása - betölti a kiválasztott név adatait
        /// </summary>
        private void CmbName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing an existing name copies its notes, tags and columns into the form; typing a
            // name in the editable box does not raise this event.
            if (cmbName.SelectedItem == null)
                return;

            string selectedName = cmbName.SelectedItem.ToString() ?? "";

            if (_savedQueryIds.ContainsKey(selectedName) && !string.IsNullOrEmpty(DatabasePath))
            {
                try
                {
                    var savedQueryService = new SavedQueryResultService();
                    var queryInfo = savedQueryService.GetQueryResultInfo(DatabasePath, _savedQueryIds[selectedName]);

                    if (queryInfo != null)
                    {
                        // The notes and tags are always overwritten, but a column that is empty in
                        // the saved entry leaves the current column selection as it is.
                        txtDescription.Text = queryInfo.Description ?? "";
                        txtTags.Text = queryInfo.Tags ?? "";

                        // Érték oszlop és csoportosítási oszlop kiválasztása
                        if (!string.IsNullOrEmpty(queryInfo.ValueColumnName))
                        {
                            for (int i = 0; i < cmbValueColumn.Items.Count; i++)
                            {
                                if (cmbValueColumn.Items[i] is ColumnDisplayItem item && 
                                    item.TechnicalName == queryInfo.ValueColumnName)
                                {
                                    cmbValueColumn.SelectedIndex = i;
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(queryInfo.GroupByColumnName))
                        {
                            for (int i = 0; i < cmbGroupByColumn.Items.Count; i++)
                            {
                                if (cmbGroupByColumn.Items[i] is ColumnDisplayItem item && 
                                    item.TechnicalName == queryInfo.GroupByColumnName)
                                {
                                    cmbGroupByColumn.SelectedIndex = i;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch 
                { 
                    // Silent fail - ha nem tudjuk betölteni a részleteket, akkor csak folytatjuk
                }
            }
        }

        /// <summary>
        /// Mentés gomb kattintás
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validálás
            if (string.IsNullOrWhiteSpace(cmbName.Text))
            {
                MessageBox.Show(
                    "A név megadása kötelező!",
                    "Hiányzó adat",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                cmbName.Focus();
                return;
            }

            // Eredmények összegyűjtése
            QueryName = cmbName.Text.Trim();
            
            // Ha létező mentés és nem edit mód -> megerősítés
            if (!IsEditMode && _savedQueryIds.ContainsKey(QueryName))
            {
                // This only asks about overwriting; deciding whether to update or insert under the
                // name is left to the caller of the dialog.
                var result = MessageBox.Show(
                    $"A '{QueryName}' nevű mentés már létezik. Szeretné felülírni?",
                    "Létező mentés felülírása",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            // The overwrite check uses the trimmed name, so " Report " matches a saved entry named
            // "Report".
            Description = txtDescription.Text.Trim();
            Tags = txtTags.Text.Trim();

            // Érték oszlop technikai nevének kinyerése a ComboBox-ból
            if (cmbValueColumn.SelectedIndex > 0) // -1 = nincs kiválasztva, 0 = "-- Nincs kiválasztva --"
            {
                var selectedItem = cmbValueColumn.SelectedItem as ColumnDisplayItem;
                // This guards against a non-item entry or an empty technical name; both give null,
                // the same as no selection.
                if (selectedItem != null && !string.IsNullOrEmpty(selectedItem.TechnicalName))
                {
                    ValueColumnName = selectedItem.TechnicalName;
                }
                else
                {
                    ValueColumnName = null;
                }
            }
            else
            {
                ValueColumnName = null;
            }

            // Csoportosítási oszlop technikai nevének kinyerése a ComboBox-ból
            if (cmbGroupByColumn.SelectedIndex > 0) // -1 = nincs kiválasztva, 0 = "-- Nincs kiválasztva --"
            {
                var selectedItem = cmbGroupByColumn.SelectedItem as ColumnDisplayItem;
                if (selectedItem != null && !string.IsNullOrEmpty(selectedItem.TechnicalName))
                {
                    GroupByColumnName = selectedItem.TechnicalName;
                }
                else
                {
                    GroupByColumnName = null;
                }
            }
            else
            {
                GroupByColumnName = null;
            }

            // Result properties are set only on this path, so after a cancel they keep their
            // defaults of empty strings and nulls.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Mégse gomb kattintás
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
