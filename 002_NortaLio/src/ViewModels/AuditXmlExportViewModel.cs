/*
 * Builds an Excel workbook from the open company's database file, with the user choosing which
 * worksheets to include. The file path is captured once in the constructor. The select and
 * deselect commands set flags on Config. ExportToExcel checks the path and the flags, asks for a
 * target file, then runs PerformExport on a worker thread. PerformExport passes Config and the
 * current settings to AuditXmlExcelExportService.Export, whose status messages overwrite
 * ExportStatus. IsExporting stays true for the whole run and is reset even when the export fails.
 */
using System;
using System.Threading.Tasks;
using System.Data.Common;
using System.CodeDom.Compiler;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using DuckDB.NET.Data;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Helpers;

namespace NortaLio.ViewModels
{
    /// <summary>
    /// AuditXML Excel export ViewModel
    /// TISZTA MVVM - NINCS service layer
    /// Export logika: Helpers/AuditXmlExcelExportService.cs
    /// </summary>
    public partial class AuditXmlExportViewModel : ObservableObject
    {
        /// <summary>
        /// Holds the company file path, not a connection string. An empty value means no company
        /// was open when this view model was created, and ExportToExcel refuses to run. The field
        /// is set only in the constructor, so a company opened later is not seen by this instance.
        /// </summary>
        private readonly string _connectionString = "";

        [ObservableProperty]
        private AuditXmlExportConfig _config = new();

        [ObservableProperty]
        private bool _isExporting = false;

        [ObservableProperty]
        private string _exportStatus = "";

        public AuditXmlExportViewModel()
        {
            // Ha nincs megnyitott cég, return
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                _connectionString = "";
                return;
            }

            _connectionString = AppSettings.Instance.OpenCompanyFilePath;
        }

        /// <summary>
        /// Read again on every export, so a settings change made after the view model was created
        /// still takes effect.
        /// </summary>
        private static bool ShouldIncludeHeaderBlock => AppSettings.Instance.ExcelExportIncludeHeader;

        [RelayCommand]
        private void SelectAll()
        {
            // Alapnézet-kompatibilis: ha kérik az összeset, akkor az alapnézet + minden export munkafüzet is legyen.
            Config.ExportTeljesView = true;
            // Turns ExportTeljesViewKtsa off even though the other view flags are switched on.
            Config.ExportTeljesViewKtsa = false;

            Config.ExportNoMainView = false;

            Config.ExportCegadatok = true;
            Config.ExportXmladatok = true;
            Config.ExportEllenorzes = true;
            Config.ExportParamSzamlaszamok = true;
            Config.ExportNaplok = true;
            Config.ExportIdoszakok = true;
            Config.ExportSzamlaszamok = true;
            Config.ExportPartnerek = true;
            Config.ExportRogzitok = true;
        }

        [RelayCommand]
        private void DeselectAll()
        {
            // Only ExportNoMainView and the sheet flags change here. ExportTeljesView and
            // ExportTeljesViewKtsa keep their previous values.
            Config.ExportNoMainView = true;

            Config.ExportCegadatok = false;
            Config.ExportXmladatok = false;
            Config.ExportEllenorzes = false;
            Config.ExportParamSzamlaszamok = false;
            Config.ExportNaplok = false;
            Config.ExportIdoszakok = false;
            Config.ExportSzamlaszamok = false;
            Config.ExportPartnerek = false;
            Config.ExportRogzitok = false;
        }

        [RelayCommand]
        private async Task ExportToExcel()
        {
            // Ellenőrzések
            if (string.IsNullOrEmpty(_connectionString))
            {
                Dialog.Warning("Nincs megnyitott cég! Kérem először nyisson meg egy céget.", "Figyelmeztetés");
                return;
            }

            // Passes if any of the eleven flags is set; ExportNoMainView is not part of this
            // check. For example, if ExportTeljesView was true before DeselectAll, it stays true
            // and the export continues.
            if (!Config.ExportTeljesView && !Config.ExportTeljesViewKtsa &&
                !Config.ExportCegadatok && !Config.ExportXmladatok && !Config.ExportEllenorzes &&
                !Config.ExportParamSzamlaszamok && !Config.ExportNaplok && !Config.ExportIdoszakok &&
                !Config.ExportSzamlaszamok && !Config.ExportPartnerek && !Config.ExportRogzitok)
            {
                Dialog.Warning("Kérjük válasszon ki legalább egy munkalapot az exportáláshoz!",
                             "Nincs kiválasztott munkalap");
                return;
            }

            // Export fájl kiválasztása
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"AuditXML_Export_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                Title = "Excel export mentése"
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and null leave here
            // before IsExporting is touched.
            if (saveFileDialog.ShowDialog() != true)
                return;

            IsExporting = true;
            ExportStatus = "Exportálás folyamatban...";

            try
            {
                // Running on the thread pool keeps the UI responsive. Any exception from the
                // export is rethrown by the await and reaches the outer catch.
                await Task.Run(() => PerformExport(saveFileDialog.FileName));

                // Replaces whatever status the export callback wrote last.
                ExportStatus = "Export sikeres!";
                
                if (Dialog.Confirm($"Az Excel fájl sikeresen létrehozva:\n{saveFileDialog.FileName}\n\nSzeretné megnyitni a fájlt?",
                             "Siker"))
                {
                    try
                    {
                        // UseShellExecute lets the operating system open the .xlsx with its
                        // associated program. A failure here is only a warning and does not change
                        // the success status.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        Dialog.Warning($"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}", "Hiba");
                    }
                }
            }
            catch (Exception ex)
            {
                ExportStatus = "Export hiba!";
                Dialog.Error($"Hiba történt az export során:\n\n{ex.Message}", "Hiba");
            }
            finally
            {
                // Runs on success, on failure and after the open-file prompt, so the busy flag is
                // always cleared.
                IsExporting = false;
            }
        }

        /// <summary>
        /// Delegálás a Helpers/AuditXmlExcelExportService.cs helperéhez
        /// </summary>
        private void PerformExport(string filePath)
        {
            // A missing company info object gives an empty company name. Config is the same
            // instance the commands edit, so it is passed as it stands when the export starts.
            AuditXmlExcelExportService.Export(
                filePath: filePath,
                connectionString: _connectionString,
                config: Config,
                includeHeaderBlock: ShouldIncludeHeaderBlock,
                companyName: AppSettings.Instance.OpenCompanyInfo?.Cegnev ?? string.Empty,
                maxRowsPerSheet: AppSettings.Instance.ExcelExportMaxRowsPerSheet,
                statusCallback: status => ExportStatus = status);
        }
    }
}
