/*
 * Builds the financial figures grid of the company window and supplies fallback helpers that
 * choose the founding date and status text shown for a company. DisplayFinancialsDataTable reads
 * the shared _financialsData field and shows an empty-state panel when it holds nothing. Otherwise
 * it rebuilds the columns as a fixed name column plus one column per distinct year, and fills rows
 * in the order of a fixed name mapping with blank separator rows. Each cell is the value times its
 * multiplier plus a currency, and the chart is loaded after the rows are bound.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Views
{
    public partial class CompanyInfoWindow : Window, IContextHelpProvider
	{

        /// <summary>
        /// Tries FoundedAt first, then the ordinally smallest registration-number date (Insertion,
        /// or Change when Insertion is blank), then the ordinally smallest constituent document
        /// date; when all are blank FirstNonEmpty yields null and "-" is returned.
        /// </summary>
        private static string? ResolveFoundedAt(CegjelzoResponse companyData)
        {
            return FirstNonEmpty(
                companyData.FoundedAt,
                companyData.CompanyRegistrationNumber?.Select(crn => FirstNonEmpty(crn.Insertion, crn.Change)).Where(value => !string.IsNullOrWhiteSpace(value)).OrderBy(value => value, StringComparer.Ordinal).FirstOrDefault(),
                companyData.ConstituentDocumentDates?.Select(item => item.ConstituentDocument).Where(value => !string.IsNullOrWhiteSpace(value)).OrderBy(value => value, StringComparer.Ordinal).FirstOrDefault()) ?? "-";
        }

        /// <summary>
        /// A non-blank Status is returned unchanged; the other branches assemble a label from the
        /// tax number and NAV data.
        /// </summary>
        private static string? ResolveStatus(CegjelzoResponse companyData)
        {
            if (!string.IsNullOrWhiteSpace(companyData.Status))
            {
                return companyData.Status;
            }

            // Takes the status of the last tax number entry whose status is not blank; a null
            // TaxNumber list leaves this null.
            var taxStatus = companyData.TaxNumber?.LastOrDefault(t => !string.IsNullOrWhiteSpace(t.TaxNumberStatus))?.TaxNumberStatus;
            var navLabel = TranslateNavStatus(companyData.NavStatus);

            // Example: StatusCode 1 with tax status "X" gives "működő (X)", and without a tax
            // status just "működő"; any other code falls back to tax status, then the NAV label,
            // then "-".
            if (companyData.StatusCode == 1)
            {
                return string.IsNullOrWhiteSpace(taxStatus) ? "működő" : $"működő ({taxStatus})";
            }

            return FirstNonEmpty(taxStatus, navLabel) ?? "-";
        }

        /// <summary>
        /// Matches "valid" and "invalid" after trimming and ignoring case; any other value is
        /// returned as given, untrimmed, and a blank input gives null.
        /// </summary>
        private static string? TranslateNavStatus(string? navStatus)
        {
            if (string.IsNullOrWhiteSpace(navStatus))
            {
                return null;
            }

            return navStatus.Trim().ToLowerInvariant() switch
            {
                "valid" => "érvényes NAV státusz",
                "invalid" => "érvénytelen NAV státusz",
                _ => navStatus
            };
        }

        /// <summary>
        /// Returns the first argument that is not null, empty or whitespace, or null when there is
        /// none, which lets callers chain a final "-" default.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

		private void DisplayFinancialsDataTable()
		{
			// With no tables the grid is hidden and the placeholder panel shown, and the chart is
			// not loaded.
			if (_financialsData == null || !_financialsData.Any())
            {
                FinancialsDataGrid.Visibility = Visibility.Collapsed;
                NoFinancialsDataPanel.Visibility = Visibility.Visible;
				return;
            }

            NoFinancialsDataPanel.Visibility = Visibility.Collapsed;
            FinancialsDataGrid.Visibility = Visibility.Visible;

			// Standard frozen financial mapping: API keys on the left, Hungarian accounting names on the right
			var fieldMapping = new Dictionary<string, string>
			{
				// ASSETS
				{ "Befektetett eszközök", "Befektetett eszközök" },
				{ "Tárgyi eszközök", "Tárgyi eszközök" },
				{ "Forgóeszközök", "Forgóeszközök" },
				{ "Készletek", "Készletek" },
				{ "Követelések", "Követelések" },
				{ "Értékpapírok", "Értékpapírok" },
				{ "Pénzeszközök", "Pénzeszközök" },
				{ "Aktív időbeli elhatárolások", "Aktív időbeli elhatárolások" },
				{ "Eszközök összesen", "Eszközök összesen" },
				
				// LIABILITIES
				{ "Saját tőke", "Saját tőke" },
				{ "Eredménytartalék", "Eredménytartalék" },
				{ "Céltartalék", "Céltartalék" },
				{ "Kötelezettségek", "Kötelezettségek" },
				{ "Hátrasorolt kötelezettségek", "Hátrasorolt kötelezettségek" },
				{ "Hosszú lejáratú kötelezettségek", "Hosszú lejáratú kötelezettségek" },
				{ "Rövid lejáratú kötelezettségek", "Rövid lejáratú kötelezettségek" },
				{ "Passzív időbeli elhatárolások", "Passzív időbeli elhatárolások" },
				{ "Források összesen", "Források összesen" },
				
				// SEPARATOR
				{ "-SEPARATOR-1", "" },
				
				// INCOME STATEMENT
				{ "Árbevétel", "Árbevétel" },
				{ "Exportértékesítés nettó árbevétele", "Exportértékesítés nettó árbevétele" },
				{ "Egyéb bevételek", "Egyéb bevételek" },
				{ "Anyag jellegű ráfordítások", "Anyag jellegű ráfordítások" },
				{ "Személyi jellegű ráfordítások", "Személyi jellegű ráfordítások" },
				{ "Értékcsökkenés", "Értékcsökkenés" },
				{ "Üzemi/üzleti eredmény", "Üzemi/üzleti eredmény" },
				{ "Pénzügyi műveletek eredménye", "Pénzügyi műveletek eredménye" },
				{ "Adózás előtti eredmény", "Adózás előtti eredmény" },
				{ "Adófizetési kötelezettség", "Adófizetési kötelezettség" },
				{ "Adózott eredmény", "Adózott eredmény" },
				
				// SEPARATOR
				{ "-SEPARATOR-2", "" },
				
				// METRICS
				{ "EBITDA", "EBITDA" },
				{ "Fizetendő kamatok és kamatjellegű ráfordítások", "Fizetendő kamatok és kamatjellegű ráfordítások" },
				{ "Osztalék", "Osztalék" }
			};

			// Get unique years across all tables
			var years = (_financialsData ?? []).SelectMany(f => f.Data ?? []).Select(d => d.Year).Where(y => !string.IsNullOrWhiteSpace(y)).Distinct().OrderByDescending(y => y).ToList();

			// Populate the DataGrid
			FinancialsDataGrid.Columns.Clear();
			// FindResource throws if a named style is missing, so these resource keys must exist
			// in the window's resources.
			FinancialsDataGrid.Columns.Add(new DataGridTextColumn 
			{ 
				Header = "Megnevezés", 
				Binding = new System.Windows.Data.Binding("Name"),
				Width = new DataGridLength(260),
				MinWidth = 220,
				IsReadOnly = true,
				HeaderStyle = (Style)FindResource("FrozenFinancialDataGridColumnHeaderStyle"),
				CellStyle = (Style)FindResource("FrozenFinancialDataGridCellStyle"),
				ElementStyle = (Style)FindResource("FrozenFinancialNameTextStyle")
			});
			foreach (var year in years)
			{
				// The indexer path reads the row's entry for this year; FallbackValue covers rows
				// with no such entry, such as separators, and TargetNullValue covers null entries.
				FinancialsDataGrid.Columns.Add(new DataGridTextColumn 
				{ 
					Header = year, 
					Binding = new System.Windows.Data.Binding($"YearValues[{year}]") { FallbackValue = "-", TargetNullValue = "-" },
					Width = DataGridLength.SizeToCells,
					MinWidth = 110,
					MaxWidth = 170,
					IsReadOnly = true,
					ElementStyle = (Style)FindResource("RightAlignedTextBlockStyle")
				});
			}

			List<FinancialDataRow> rowsToDisplay = new List<FinancialDataRow>();

			// Rows are produced in the mapping's enumeration order, so its order sets the layout
			// of the table.
			foreach (var mapping in fieldMapping)
			{
				string apiFieldName = mapping.Key;
				string displayName = mapping.Value;

				// Check if this is a separator row
				if (apiFieldName.StartsWith("-SEPARATOR-"))
				{
					// Separator rows carry no year entries, so their year cells show the binding
					// fallback.
					rowsToDisplay.Add(new FinancialDataRow
					{
						Name = "" // Empty name creates a visual separator
					});
					continue;
				}

				// Total sources are read from the total assets table
				if (apiFieldName == "Források összesen")
				{
					// Both total rows therefore display identical figures taken from the assets
					// total table.
					apiFieldName = "Eszközök összesen"; 
				}

				// Find matching financial data
				var financialTable = (_financialsData ?? []).FirstOrDefault(f => f.Name?.Equals(apiFieldName, StringComparison.OrdinalIgnoreCase) == true);

				// A mapping entry with no matching table adds no row at all; the name match
				// ignores case and the first match wins.
				if (financialTable != null)
				{
					var row = new FinancialDataRow { Name = displayName };

					// Populate year values
					foreach (var year in years)
					{
						if (string.IsNullOrEmpty(year)) continue;
						// If several entries share a year, only the first is shown.
						var yearData = (financialTable.Data ?? []).FirstOrDefault(d => d.Year == year);
						if (yearData != null)
						{
							if (yearData.Value == null)
							{
								row.YearValues[year!] = "-";
								continue;
							}

							// Example: Value 1250 with Multiplier 1000 gives 1250000, formatted
							// with current-culture group separators as "1,250,000 HUF" under en-US
							// when Currency is null.
							var rawValue = yearData.Value.Value * yearData.Multiplier;
							row.YearValues[year!] = $"{rawValue:N0} {yearData.Currency ?? "HUF"}";
						}
						else
						{
							row.YearValues[year!] = "-";
						}
					}

					rowsToDisplay.Add(row);
				}
			}

			FinancialsDataGrid.ItemsSource = rowsToDisplay;
            // The chart is refreshed only after the grid rows are bound.
            LoadFinancialChart();
		}
	}
}
