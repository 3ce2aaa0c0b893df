/*
 * Lets the user edit, per account category, comma-separated lists of account-number patterns
 * stored in auditxml_parameterek_szamlaszamok. LoadData reads the rows through a read-only
 * connection, groups them by tipus into eight text boxes and snapshots the box texts in
 * _originalData. OnTextChanged filters what is typed, and CheckForChanges compares the boxes with
 * that snapshot to drive the status line. BtnSave_Click replaces every stored row inside one
 * transaction via InsertParameters and then refreshes the snapshot. The stored % appears as * in
 * the boxes and is converted back on save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NortaLio.Models;
using NortaLio.Services;
using DuckDB.NET.Data;

namespace NortaLio.Views
{
    public partial class AccountParametersEditorView : UserControl, Helpers.IContextHelpProvider
    {
        /// <summary>
        /// Relative help path passed to the documentation helper; it is exposed through
        /// IContextHelpProvider and also used by the help button.
        /// </summary>
        public string DocumentationPath => "fajl/account_parameters/";
        private string _connectionString;
        /// <summary>
        /// Set while LoadData fills the boxes, so those text assignments are not treated as user
        /// edits by OnTextChanged or CheckForChanges.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// True when any box differs from its snapshot; it decides the save prompt, the close
        /// warning and the status text.
        /// </summary>
        private bool _hasChanges = false;
        /// <summary>
        /// Guards OnTextChanged against re-entry, because assigning the cleaned text to the box
        /// raises TextChanged again.
        /// </summary>
        private bool _isFixingInput = false;
        /// <summary>
        /// Per-category text as last loaded or saved, keyed by the same eight tipus strings that
        /// name the boxes.
        /// </summary>
        private Dictionary<string, string> _originalData = new Dictionary<string, string>();

        public AccountParametersEditorView()
        {
            InitializeComponent();
            
            // Ellenőrizzük, hogy van-e nyitott cég
            if (AppSettings.Instance.HasOpenCompany && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                _connectionString = $"Data Source={AppSettings.Instance.OpenCompanyFilePath};";
                LoadData();
            }
            else
            {
                MessageBox.Show(
                    "Nincs megnyitott cég!",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                this.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rows come ordered by tipus, then szamlaszam, so each list keeps that order; for example
        /// rows (vevo, 31%) and (vevo, 32) give txtVevo the text 31*,32. Null columns become empty
        /// strings, only the eight known tipus keys are displayed, and a key with no rows gives an
        /// empty box.
        /// </summary>
        private void LoadData()
        {
            _isLoading = true;

            try
            {
                var parameterekDict = new Dictionary<string, List<string>>();

                using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(AppSettings.Instance.OpenCompanyFilePath))
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT tipus, szamlaszam FROM auditxml_parameterek_szamlaszamok ORDER BY tipus, szamlaszam";

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string tipus = reader.IsDBNull(0) ? "" : reader.GetString(0);
                                string szamlaszam = reader.IsDBNull(1) ? "" : reader.GetString(1);
                                if (!parameterekDict.ContainsKey(tipus))
                                {
                                    parameterekDict[tipus] = new List<string>();
                                }

                                // Konvertálás: % -> * megjelenítéshez
                                szamlaszam = szamlaszam.Replace("%", "*");
                                parameterekDict[tipus].Add(szamlaszam);
                            }
                        }
                    }
                }

                // Feltöltés TextBox-okba
                txtVevo.Text = parameterekDict.ContainsKey("vevo") ? string.Join(",", parameterekDict["vevo"]) : "";
                txtSzallito.Text = parameterekDict.ContainsKey("szallito") ? string.Join(",", parameterekDict["szallito"]) : "";
                txtPenztar.Text = parameterekDict.ContainsKey("penztar") ? string.Join(",", parameterekDict["penztar"]) : "";
                txtBank.Text = parameterekDict.ContainsKey("bank") ? string.Join(",", parameterekDict["bank"]) : "";
                txtDeviza.Text = parameterekDict.ContainsKey("deviza") ? string.Join(",", parameterekDict["deviza"]) : "";
                txtBeAFA.Text = parameterekDict.ContainsKey("beafa") ? string.Join(",", parameterekDict["beafa"]) : "";
                txtViAFA.Text = parameterekDict.ContainsKey("viafa") ? string.Join(",", parameterekDict["viafa"]) : "";
                txtKoAFA.Text = parameterekDict.ContainsKey("koafa") ? string.Join(",", parameterekDict["koafa"]) : "";

                // Eredeti értékek mentése
                _originalData["vevo"] = txtVevo.Text;
                _originalData["szallito"] = txtSzallito.Text;
                _originalData["penztar"] = txtPenztar.Text;
                _originalData["bank"] = txtBank.Text;
                _originalData["deviza"] = txtDeviza.Text;
                _originalData["beafa"] = txtBeAFA.Text;
                _originalData["viafa"] = txtViAFA.Text;
                _originalData["koafa"] = txtKoAFA.Text;

                _hasChanges = false;
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba az adatok betöltésekor:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Reset in finally so that a failed load does not leave the control ignoring every
                // later edit.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Runs on every text change of any category box. Disallowed characters are stripped rather
        /// than rejected: typing a into 31, gives 31a,, which becomes 31, with the caret kept at
        /// min(old position, new length). The % sign is stripped as well, so wildcards can only be
        /// entered as *.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoading || _isFixingInput) return;

            // Csak számjegy, vessző és * maradhat (nem konvertálunk %-ra)
            var textBox = sender as TextBox;
            if (textBox == null) return;

            string currentText = textBox.Text;
            string pattern = @"^[0-9,*]*$";

            if (!Regex.IsMatch(currentText, pattern))
            {
                _isFixingInput = true;

                int currentPosition = textBox.CaretIndex;
                string cleaned = Regex.Replace(currentText, @"[^0-9,*]", "");

                textBox.Text = cleaned;
                // Clamping keeps the caret inside the shorter cleaned text; the old position could
                // otherwise exceed its length.
                textBox.CaretIndex = Math.Min(currentPosition, cleaned.Length);

                _isFixingInput = false;
            }

            // Also runs after cleaning, so the comparison sees the filtered text.
            CheckForChanges();
        }

        /// <summary>
        /// Recomputes the dirty flag by plain string comparison with the snapshot, so editing a box
        /// and typing the old text back clears the flag. The else-if chain stops at the first
        /// differing box, and the status line is redrawn only when the flag actually flips.
        /// </summary>
        private void CheckForChanges()
        {
            if (_isLoading) return;

            bool hasChanges = false;

            if (txtVevo.Text != GetOriginalValue("vevo")) hasChanges = true;
            else if (txtSzallito.Text != GetOriginalValue("szallito")) hasChanges = true;
            else if (txtPenztar.Text != GetOriginalValue("penztar")) hasChanges = true;
            else if (txtBank.Text != GetOriginalValue("bank")) hasChanges = true;
            else if (txtDeviza.Text != GetOriginalValue("deviza")) hasChanges = true;
            else if (txtBeAFA.Text != GetOriginalValue("beafa")) hasChanges = true;
            else if (txtViAFA.Text != GetOriginalValue("viafa")) hasChanges = true;
            else if (txtKoAFA.Text != GetOriginalValue("koafa")) hasChanges = true;

            if (_hasChanges != hasChanges)
            {
                _hasChanges = hasChanges;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Returns an empty string for keys never snapshotted, which is the case when the
        /// constructor skipped LoadData.
        /// </summary>
        private string GetOriginalValue(string key)
        {
            return _originalData.ContainsKey(key) ? _originalData[key] : "";
        }

        /// <summary>
        /// Shows either the unsaved-changes warning or the no-changes message with its own colour,
        /// based only on _hasChanges; a new brush is created on each call.
        /// </summary>
        private void UpdateStatus()
        {
            if (_hasChanges)
            {
                txtStatus.Text = "⚠\uFE0F Nem mentett módosítások";
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(217, 119, 6));
            }
            else
            {
                txtStatus.Text = "✓ Nincs módosítás";
                txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            }
        }

        /// <summary>
        /// Saving is a full replacement: after confirmation every row of the table is deleted and
        /// the current contents of all eight boxes are inserted, all in one transaction, so a
        /// failure part way through leaves the old rows in place.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (!_hasChanges)
            {
                MessageBox.Show("Nincs mentendő módosítás.", "Információ",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                "A számla paraméterek mentése törli az összes meglévő paramétert és újakat hoz létre.\n\nBiztosan folytatja?",
                "Megerősítés",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Uses a writable connection, unlike the read-only one in LoadData.
                using (var connection = DatabaseConnectionHelper.CreateConnection(AppSettings.Instance.OpenCompanyFilePath))
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Régi paraméterek törlése
                        using (var deleteCommand = connection.CreateCommand())
                        {
                            // Each command is bound to the transaction so the delete and all
                            // inserts commit or roll back together.
                            deleteCommand.Transaction = transaction;
                            deleteCommand.CommandText = "DELETE FROM auditxml_parameterek_szamlaszamok";
                            deleteCommand.ExecuteNonQuery();
                        }

                        // Új paraméterek beszúrása - Konvertálás: * -> % mentéshez
                        InsertParameters(connection, transaction, "vevo", txtVevo.Text);
                        InsertParameters(connection, transaction, "szallito", txtSzallito.Text);
                        InsertParameters(connection, transaction, "penztar", txtPenztar.Text);
                        InsertParameters(connection, transaction, "bank", txtBank.Text);
                        InsertParameters(connection, transaction, "deviza", txtDeviza.Text);
                        InsertParameters(connection, transaction, "beafa", txtBeAFA.Text);
                        InsertParameters(connection, transaction, "viafa", txtViAFA.Text);
                        InsertParameters(connection, transaction, "koafa", txtKoAFA.Text);

                        transaction.Commit();

                        // Eredeti értékek frissítése
                        _originalData["vevo"] = txtVevo.Text;
                        _originalData["szallito"] = txtSzallito.Text;
                        _originalData["penztar"] = txtPenztar.Text;
                        _originalData["bank"] = txtBank.Text;
                        _originalData["deviza"] = txtDeviza.Text;
                        _originalData["beafa"] = txtBeAFA.Text;
                        _originalData["viafa"] = txtViAFA.Text;
                        _originalData["koafa"] = txtKoAFA.Text;

                        _hasChanges = false;
                        UpdateStatus();

                        MessageBox.Show("A számla paraméterek sikeresen mentve!",
                            "Siker", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        // Rolls back the delete as well, then rethrows with the database message
                        // wrapped, so the outer handler shows a single error dialog.
                        transaction.Rollback();
                        throw new Exception($"Adatbázis hiba a mentés során: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba történt a mentés során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Inserts one row per non-empty entry of a box's comma-separated text under the given
        /// tipus. For example, the text 31*, ,32 splits (entries trimmed, empty ones dropped) into
        /// 31* and 32, stored as 31% and 32. A blank or whitespace-only text inserts nothing, so
        /// that category ends up with no rows.
        /// </summary>
        private void InsertParameters(DuckDBConnection connection, System.Data.Common.DbTransaction transaction,
            string tipus, string values)
        {
            if (string.IsNullOrWhiteSpace(values)) return;

            var items = values.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    // Konvertálás: * -> % mentéshez
                    string dbValue = item.Trim().Replace("*", "%");

                    using (var insertCommand = connection.CreateCommand())
                    {
                        insertCommand.Transaction = transaction;
                        insertCommand.CommandText = "INSERT INTO auditxml_parameterek_szamlaszamok (tipus, szamlaszam) VALUES (?, ?)";
                        // Parameter order matches the two ? placeholders: tipus first, then the
                        // account pattern, so the text is never spliced into the SQL.
                        insertCommand.Parameters.Add(new DuckDBParameter(tipus));
                        insertCommand.Parameters.Add(new DuckDBParameter(dbValue));
                        insertCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Asks before discarding unsaved edits, then closes the hosting window; if the control is
        /// not inside a window, nothing is closed.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_hasChanges)
            {
                var result = MessageBox.Show(
                    "Vannak nem mentett módosítások. Biztosan be szeretné zárni az ablakot?",
                    "Megerősítés",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;
            }

            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            Helpers.DocumentationHelper.Open(DocumentationPath);
        }
    }
}
