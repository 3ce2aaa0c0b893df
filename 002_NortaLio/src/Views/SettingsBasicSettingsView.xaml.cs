/*
 * Binds the basic settings page to the shared AppSettings.Instance. On Loaded it copies the stored
 * Excel export options and exchange-rate sync dates into the controls, and after that each control
 * handler writes its own value back. The row-limit box keeps only digits while typing, and its
 * value is parsed, clamped and stored only when the box loses focus. Changing either sync date, or
 * resetting both, starts a background MnbExchangeRateService sync for the open company file.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Views
{
    public partial class SettingsBasicSettingsView : UserControl
    {
        public SettingsBasicSettingsView() {
            InitializeComponent();
            // Settings are read on Loaded rather than in the constructor, so the controls are
            // refilled from the current settings each time the view is loaded.
            Loaded += SettingsBasicSettingsView_Loaded;
        }

        /// <summary>
        /// Set only while Loaded copies stored settings into the controls, so the digit filter does
        /// not rewrite the stored row limit as it is shown and the date handlers neither store
        /// dates nor start a sync. The checkbox handlers do not check this flag.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Set while the digit filter rewrites the box's text, because that assignment raises
        /// TextChanged again; the nested call sees the flag and returns at once instead of
        /// filtering a second time.
        /// </summary>
        private bool _isFixingExcelRowsInput = false;

        private void SettingsBasicSettingsView_Loaded(object sender, RoutedEventArgs e) {
            _isLoading = true;

            chkExcelIncludeHeader.IsChecked = AppSettings.Instance.ExcelExportIncludeHeader;
            chkExcelUseHungarianColumnNames.IsChecked = AppSettings.Instance.ExcelExportUseHungarianColumnNames;
            txtExcelMaxRowsPerSheet.Text = AppSettings.Instance.ExcelExportMaxRowsPerSheet.ToString();
            dtpMnbFrom.SelectedDate = AppSettings.Instance.MnbSyncFromDate ?? GetDefaultMnbFromDate();
            // A stored date of null means no choice was saved, so the picker shows the computed
            // default without storing it.
            dtpMnbTo.SelectedDate = AppSettings.Instance.MnbSyncToDate ?? GetDefaultMnbToDate();

            _isLoading = false;
        }

        private void ChkExcelIncludeHeader_Changed(object sender, RoutedEventArgs e) {
            AppSettings.Instance.ExcelExportIncludeHeader = chkExcelIncludeHeader.IsChecked == true;
        }

        private void ChkExcelUseHungarianColumnNames_Changed(object sender, RoutedEventArgs e) {
            AppSettings.Instance.ExcelExportUseHungarianColumnNames = chkExcelUseHungarianColumnNames.IsChecked == true;
        }

        private void TxtExcelMaxRowsPerSheet_TextChanged(object sender, TextChangedEventArgs e) {
            if (_isLoading || _isFixingExcelRowsInput) return;
            // Strips every non-digit, so '12x' becomes '12'; when the text is already all digits,
            // the early return below leaves the box untouched.
            string digitsOnly = System.Text.RegularExpressions.Regex.Replace(txtExcelMaxRowsPerSheet.Text, @"\D", string.Empty);
            if (digitsOnly == txtExcelMaxRowsPerSheet.Text) return;

            _isFixingExcelRowsInput = true;
            int caret = txtExcelMaxRowsPerSheet.CaretIndex;
            txtExcelMaxRowsPerSheet.Text = digitsOnly;
            // The caret is clamped because removing characters can leave the old index past the
            // end: typing 'x' after '12' leaves the caret at 3, and it becomes min(3, 2) = 2.
            txtExcelMaxRowsPerSheet.CaretIndex = Math.Min(caret, digitsOnly.Length);
            _isFixingExcelRowsInput = false;
        }

        private void TxtExcelMaxRowsPerSheet_LostFocus(object sender, RoutedEventArgs e) {
            CommitExcelMaxRowsPerSheet();
        }

        private void CommitExcelMaxRowsPerSheet() {
            int limit = AppSettings.DefaultExcelExportMaxRowsPerSheet;
            // Empty text or a number too large for int, such as '99999999999', fails TryParse and
            // falls back to the default, not the maximum. The clamp then keeps the value within
            // 1..ExcelWorksheetMaxRowCount, so '0' becomes 1.
            if (int.TryParse(txtExcelMaxRowsPerSheet.Text, out int parsed)) limit = parsed;
            limit = Math.Clamp(limit, 1, AppSettings.ExcelWorksheetMaxRowCount);
            AppSettings.Instance.ExcelExportMaxRowsPerSheet = limit;
            // Writes the clamped value back so the box shows what was actually stored.
            txtExcelMaxRowsPerSheet.Text = limit.ToString();
        }

        private void DtpMnbFrom_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if (_isLoading) return;
            // A cleared picker has no value and is ignored: the last stored date is kept and no
            // sync starts.
            if (dtpMnbFrom.SelectedDate.HasValue) {
                AppSettings.Instance.MnbSyncFromDate = dtpMnbFrom.SelectedDate.Value;
                TriggerMnbSync();
            }
        }

        private void DtpMnbTo_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
            if (_isLoading) return;
            if (dtpMnbTo.SelectedDate.HasValue) {
                AppSettings.Instance.MnbSyncToDate = dtpMnbTo.SelectedDate.Value;
                TriggerMnbSync();
            }
        }

        private void BtnMnbReset_Click(object sender, RoutedEventArgs e) {
            // Null clears the saved choice, so later reads fall back to the defaults derived from
            // the company year.
            AppSettings.Instance.MnbSyncFromDate = null;
            AppSettings.Instance.MnbSyncToDate = null;
            dtpMnbFrom.SelectedDate = GetDefaultMnbFromDate();
            dtpMnbTo.SelectedDate = GetDefaultMnbToDate();
            TriggerMnbSync();
        }

        private void TriggerMnbSync() {
            string? filePath = AppSettings.Instance.OpenCompanyFilePath;
            string? cegEv = AppSettings.Instance.OpenCompanyInfo?.CegEv;

            // Nothing is synced unless both an open company file path and a non-empty CegEv exist.
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(cegEv)) return;

            DateTime from = AppSettings.Instance.MnbSyncFromDate ?? GetDefaultMnbFromDate();
            DateTime to = AppSettings.Instance.MnbSyncToDate ?? GetDefaultMnbToDate();

            var service = new MnbExchangeRateService();
            // The task is discarded, so the handler returns at once and any exception from the
            // sync is not observed here; each call creates a new service instance.
            _ = service.StartBackgroundSyncAsync(filePath, from, to);
        }

        private static DateTime GetDefaultMnbFromDate() {
            // When CegEv parses as a year, for example '2023', the range starts on 2022-12-01; a
            // parsed year of 1 or less makes the DateTime constructor throw. Without a parsable
            // year, today's year is used instead.
            if (int.TryParse(AppSettings.Instance.OpenCompanyInfo?.CegEv, out int year))
                return new DateTime(year - 1, 12, 1);
            return new DateTime(DateTime.Today.Year - 1, 12, 1);
        }

        private static DateTime GetDefaultMnbToDate() {
            // Ends the range on January 31 of the following year, so '2023' gives 2024-01-31; a
            // parsed year of 9999 or more makes the constructor throw.
            if (int.TryParse(AppSettings.Instance.OpenCompanyInfo?.CegEv, out int year))
                return new DateTime(year + 1, 1, 31);
            return new DateTime(DateTime.Today.Year + 1, 1, 31);
        }
    }
}
