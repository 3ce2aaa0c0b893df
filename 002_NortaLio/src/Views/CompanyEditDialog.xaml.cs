/*
 * Lets the user create or edit a company record (DbInfo) through a form. The constructor chooses
 * the record and the title by mode, copies the record's fields into the text boxes and hooks
 * lost-focus checks onto the three required fields. The form can also be filled from an AuditXML
 * file through AuditXmlImportService, or from a NAV taxpayer query, and both of these only change
 * the text boxes. The record itself is written only when Save passes validation; DialogResult then
 * becomes true and the caller reads the edited DbInfo property.
 */
using NortaLio.Models;
using NortaLio.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace NortaLio.Views
{
    /// <summary>
    /// Cégadatok szerkesztése/létrehozása dialógus ablak.
    /// </summary>
    public partial class CompanyEditDialog : Window
    {
        /// <summary>
        /// Legutóbb szerkesztett/létrehozott cégadatok.
        /// </summary>
        public DbInfo? DbInfo { get; private set; }

        /// <summary>
        /// Létrehozás módban van-e a dialógus.
        /// </summary>
        public bool IsNewMode { get; }

        /// <summary>
        /// Konstruktor - meglévő vagy új cégadatok szerkesztéséhez.
        /// </summary>
        /// <param name="dbInfo">Meglévő cégadatok (ha null, új létrehozása)</param>
        /// <param name="isNewMode">Létrehozás mód</param>
        public CompanyEditDialog(DbInfo? dbInfo = null, bool isNewMode = true)
        {
            // InitializeComponent must run first because the mode branch and LoadData write into
            // named controls that it creates.
            InitializeComponent();

            IsNewMode = isNewMode;

            if (isNewMode)
            {
                TitleTextBlock.Text = "Új cég létrehozása";
                DbInfo = new DbInfo { Verzio = "1.0" };
            }
            else
            {
                TitleTextBlock.Text = "Cég adatainak szerkesztése";
                // In edit mode a null dbInfo falls back to a fresh record, so DbInfo is never null
                // after construction. In new mode the dbInfo argument is not used at all.
                DbInfo = dbInfo ?? new DbInfo { Verzio = "1.0" };
            }

            LoadData();
            AttachValidationHandlers();
        }

        /// <summary>
        /// Adatok betöltése a UI-ra.
        /// </summary>
        private void LoadData()
        {
            // The null-forgiving operator relies on the constructor having assigned DbInfo before
            // it calls this method.
            CegnevTextBox.Text = DbInfo!.Cegnev;
            AdoszamTextBox.Text = DbInfo.Adoszam;
            CegjegyzekszamTextBox.Text = DbInfo.Cegjegyzekszam;
            SzekhelyTextBox.Text = DbInfo.Szekhely;
            MegjegyzesTextBox.Text = DbInfo.Megjegyzes;
            KapcsolattartoTextBox.Text = DbInfo.Kapcsolattarto;
            EmailTextBox.Text = DbInfo.Email;
            TelefonszamTextBox.Text = DbInfo.Telefonszam;
            CegEvTextBox.Text = DbInfo.CegEv;
        }

        /// <summary>
        /// Validációs event handler-ek csatlakoztatása.
        /// </summary>
        private void AttachValidationHandlers()
        {
            // Validation runs when a field loses focus, so the error label appears early; Save
            // runs the same validators again.
            CegnevTextBox.LostFocus += (s, e) => ValidateCegnev();
            AdoszamTextBox.LostFocus += (s, e) => ValidateAdoszam();
            CegEvTextBox.LostFocus += (s, e) => ValidateCegEv();
        }

        /// <summary>
        /// Cégnév validálása.
        /// </summary>
        private bool ValidateCegnev()
        {
            // Whitespace-only input counts as empty. Each validator both toggles its error label
            // and returns the result, so every caller also updates the visible feedback.
            if (string.IsNullOrWhiteSpace(CegnevTextBox.Text))
            {
                CegnevError.Visibility = Visibility.Visible;
                return false;
            }
            else
            {
                CegnevError.Visibility = Visibility.Collapsed;
                return true;
            }
        }

        /// <summary>
        /// Adószám validálása.
        /// </summary>
        private bool ValidateAdoszam()
        {
            if (string.IsNullOrWhiteSpace(AdoszamTextBox.Text))
            {
                AdoszamError.Visibility = Visibility.Visible;
                return false;
            }
            else
            {
                AdoszamError.Visibility = Visibility.Collapsed;
                return true;
            }
        }

        /// <summary>
        /// Üzleti év validálása.
        /// </summary>
        private bool ValidateCegEv()
        {
            if (string.IsNullOrWhiteSpace(CegEvTextBox.Text))
            {
                CegEvError.Visibility = Visibility.Visible;
                return false;
            }
            else
            {
                CegEvError.Visibility = Visibility.Collapsed;
                return true;
            }
        }

        /// <summary>
        /// Mentés gomb kezelése.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validáció
            bool isValid = true;

            if (!ValidateCegnev())
            {
                isValid = false;
                CegnevTextBox.Focus();
            }

            // ValidateAdoszam is evaluated before the && isValid test, so it still runs and shows
            // its label when the name has already failed. isValid then keeps focus on the first
            // invalid field, in the order name, tax number, business year.
            if (!ValidateAdoszam() && isValid)
            {
                isValid = false;
                AdoszamTextBox.Focus();
            }

            if (!ValidateCegEv() && isValid)
            {
                isValid = false;
                CegEvTextBox.Focus();
            }

            // On failure DbInfo is left untouched, so only a save that passes validation changes
            // the record.
            if (!isValid)
            {
                return;
            }

            // Adatok mentése az objektumba
            DbInfo!.Cegnev = CegnevTextBox.Text.Trim();
            // Every field is trimmed as it is stored, so for example "  ABC Kft. " becomes "ABC
            // Kft.". Optional fields left blank are stored as empty strings.
            DbInfo.Adoszam = AdoszamTextBox.Text.Trim();
            DbInfo.Cegjegyzekszam = CegjegyzekszamTextBox.Text.Trim();
            DbInfo.Szekhely = SzekhelyTextBox.Text.Trim();
            DbInfo.Megjegyzes = MegjegyzesTextBox.Text.Trim();
            DbInfo.Kapcsolattarto = KapcsolattartoTextBox.Text.Trim();
            DbInfo.Email = EmailTextBox.Text.Trim();
            DbInfo.Telefonszam = TelefonszamTextBox.Text.Trim();
            DbInfo.CegEv = CegEvTextBox.Text.Trim();

            // The caller checks for this true result to know that DbInfo now holds the saved
            // values.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Mégsem gomb kezelése.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that the user cancelled. DbInfo keeps its earlier values
            // because only Save writes to it.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// AuditXML fájl betöltése (non-NAV INFO cég adatok).
        /// </summary>
        private void LoadFromAuditXml_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "XML fájlok (*.xml)|*.xml|Minden fájl (*.*)|*.*",
                Title = "Válasszon AuditXML fájlt"
            };

            // If the user cancels or closes the file dialog, nothing in the form changes.
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            // Errors thrown while the file is read or parsed appear as an error message instead of
            // escaping the click handler.
            try
            {
                // Cégadatok kinyerése az XML-ből
                var xmlData = AuditXmlImportService.ExtractCompanyDataFromXml(openFileDialog.FileName);

                // A null result means the file has no Cegadatok section, and the form is left as
                // it was. Otherwise only six fields are overwritten; the registration number, note
                // and email keep their current text.
                if (xmlData == null)
                {
                    MessageBox.Show(
                        "A kiválasztott XML fájl nem tartalmaz Cegadatok szekciót.",
                        "Figyelmeztetés",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Mezők kitöltése
                CegnevTextBox.Text = xmlData.Cegnev;
                AdoszamTextBox.Text = xmlData.Adoszam;
                SzekhelyTextBox.Text = xmlData.Szekhely;
                KapcsolattartoTextBox.Text = xmlData.Kapcsolattarto;
                TelefonszamTextBox.Text = xmlData.Telefonszam;
                CegEvTextBox.Text = xmlData.CegEv;

                // Validáció törlése
                CegnevError.Visibility = Visibility.Collapsed;
                AdoszamError.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Hiba történt az XML feldolgozásakor:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cégadatok betöltése NAV adatlekérdezésből.
        /// </summary>
        private async void LoadFromNAV_Click(object sender, RoutedEventArgs e)
        {
            // Ellenőrizzük, hogy van-e adószám
            var adoszamInput = AdoszamTextBox.Text.Trim();
            // The tax number field is the only input to the NAV query, so an empty value stops the
            // handler here before any request is sent.
            if (string.IsNullOrWhiteSpace(adoszamInput))
            {
                MessageBox.Show(
                    "Kérem töltse ki az adószám mezőt a NAV lekérdezés előtt!",
                    "Hiányzó adószám",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AdoszamTextBox.Focus();
                return;
            }

            // Adószám normalizálása (csak szám formátum)
            var normalizedAdoszam = adoszamInput.Replace("-", "").Replace(" ", "");
            // Hyphens and spaces are removed first. For example, "12345678-2-41" becomes
            // "12345678241" (11 characters) and passes, and only its first 8 characters,
            // "12345678", are sent as the taxpayer id. "1234-567" becomes 7 characters and is
            // rejected.
            if (normalizedAdoszam.Length < 8)
            {
                MessageBox.Show(
                    "Az adószámnak legalább 8 karakterből kell állnia!",
                    "Érvénytelen adószám",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AdoszamTextBox.Focus();
                return;
            }

            // Első 8 karakter (adóazonosító) használata
            var taxpayerId = normalizedAdoszam.Substring(0, 8);

            try
            {
                // Loading cursor
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

                // NAV API lekérdezés TECHNICAL user credentials-eivel
                var navService = new NAVService(NAVConfiguration.DimProdTechnicalUser(), false);
                // A NAVService is created on each click from the DimProdTechnicalUser
                // configuration. The reply is checked in order: a FuncCode other than OK, then an
                // invalid taxpayer, then missing data. Each of these shows its own message and
                // returns without touching any field.
                var response = await navService.QueryTaxpayerAsync(taxpayerId);

                // Loading cursor visszaállítása
                Mouse.OverrideCursor = null;

                // Eredmény ellenőrzése
                if (response.Result.FuncCode != "OK")
                {
                    MessageBox.Show(
                        $"Hiba a NAV lekérdezés során:\n\n{response.Result.Message}",
                        "NAV lekérdezési hiba",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                if (!response.TaxpayerValidity)
                {
                    MessageBox.Show(
                        "A megadott adószám nem érvényes vagy nem található a NAV rendszerében.",
                        "Érvénytelen adószám",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (response.TaxpayerData == null)
                {
                    MessageBox.Show(
                        "Nem sikerült adatokat lekérni a megadott adószámhoz.",
                        "Nincs adat",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Each field below is overwritten only when NAV returned a value for it, so any
                // part NAV left out keeps what the user typed.
                var data = response.TaxpayerData;

                // Adószám formázása
                if (data.TaxNumberDetail != null)
                {
                    // The tax number is rebuilt from taxpayer id, VAT code and county code joined
                    // by hyphens; for example 12345678, 2 and 41 give "12345678-2-41". Its error
                    // label is then cleared.
                    var formattedTaxNumber = $"{data.TaxNumberDetail.TaxpayerId}-{data.TaxNumberDetail.VatCode}-{data.TaxNumberDetail.CountyCode}";
                    AdoszamTextBox.Text = formattedTaxNumber;
                    AdoszamError.Visibility = Visibility.Collapsed;
                }

                // Cégnév
                if (!string.IsNullOrEmpty(data.TaxpayerName))
                {
                    CegnevTextBox.Text = data.TaxpayerName;
                    CegnevError.Visibility = Visibility.Collapsed;
                }

                // Székhely (HQ - headquarters cím keresése)
                if (data.TaxpayerAddressList?.TaxpayerAddressItems != null)
                {
                    // Only the first address of type HQ is used. If there is none, the registered
                    // seat field is left unchanged.
                    var hqAddress = data.TaxpayerAddressList.TaxpayerAddressItems
                        .FirstOrDefault(x => x.TaxpayerAddressType == "HQ");

                    if (hqAddress?.TaxpayerAddress != null)
                    {
                        var addr = hqAddress.TaxpayerAddress;
                        // Postal code and city become separate parts joined by commas, and all
                        // street details become one part joined by spaces, with empty pieces
                        // skipped. For example, postal code "1234", city "Town", street "Main",
                        // category "utca", number "5" and floor "2" give "1234, Town, Main utca 5
                        // 2. em.".
                        var addressParts = new List<string>();

                        // Irányítószám + Város
                        if (!string.IsNullOrEmpty(addr.PostalCode))
                            addressParts.Add(addr.PostalCode);
                        if (!string.IsNullOrEmpty(addr.City))
                            addressParts.Add(addr.City);

                        // Útca + házszám
                        var streetParts = new List<string>();
                        if (!string.IsNullOrEmpty(addr.StreetName))
                            streetParts.Add(addr.StreetName);
                        if (!string.IsNullOrEmpty(addr.PublicPlaceCategory))
                            streetParts.Add(addr.PublicPlaceCategory);
                        if (!string.IsNullOrEmpty(addr.Number))
                            streetParts.Add(addr.Number);

                        // Emelet, ajtó stb.
                        if (!string.IsNullOrEmpty(addr.Building))
                            streetParts.Add($"{addr.Building}. ép.");
                        if (!string.IsNullOrEmpty(addr.Staircase))
                            streetParts.Add($"{addr.Staircase} lh.");
                        if (!string.IsNullOrEmpty(addr.Floor))
                            streetParts.Add($"{addr.Floor}. em.");
                        if (!string.IsNullOrEmpty(addr.Door))
                            streetParts.Add($"{addr.Door} ajtó");

                        // When there are no street details, the seat is only the postal code and
                        // the city, with no trailing comma.
                        if (streetParts.Any())
                            addressParts.Add(string.Join(" ", streetParts));

                        SzekhelyTextBox.Text = string.Join(", ", addressParts);
                    }
                }

                // Sikerüzenet
                MessageBox.Show(
                    $"Az adatok sikeresen betöltve a NAV-ból!",
                    "Sikeres lekérdezés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The cursor must also be reset here, because an exception from the query skips
                // the reset that follows the await.
                Mouse.OverrideCursor = null;

                MessageBox.Show(
                    $"Hiba történt a NAV lekérdezés során:\n\n{ex.Message}",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
