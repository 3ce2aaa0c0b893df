/*
 * Shows, in a WPF window, the nav_invoice rows whose supplier or customer tax number matches one
 * partner. The constructor stores its arguments and loads at once. The load reduces the tax number
 * to digits, runs a parameterised read-only query, maps each row into a private row object, and
 * fills the title, subtitle, summary and grid. If the tax number is missing or loading fails, a
 * message is shown and the window closes once it has loaded. Double-clicking a row opens a preview
 * window keyed by invoice number.
 */
using System.Data.Common;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using NortaLio.Services;

using DuckDB.NET.Data;


namespace NortaLio.Views
{
	public partial class NavPartnerInvoicesWindowView : Window
	{
		private readonly string _connectionString;
		private readonly string _partnerTaxNumber;
		/// <summary>
		/// Only the exact value "customer_tax_number" matches the customer side; any other value
		/// falls back to the supplier column.
		/// </summary>
		private readonly string _partnerTaxColumn;
		private readonly string _partnerRoleDisplay;
		/// <summary>
		/// Not readonly, because LoadInvoices fills it from the first returned row when it is
		/// blank.
		/// </summary>
		private string _partnerName;

		public NavPartnerInvoicesWindowView(
			string connectionString,
			string partnerTaxNumber,
			string partnerName,
			string partnerRoleDisplay,
			string partnerTaxColumn)
		{
			InitializeComponent();

			_connectionString = connectionString;
			_partnerTaxNumber = partnerTaxNumber;
			_partnerName = partnerName;
			_partnerRoleDisplay = partnerRoleDisplay;
			_partnerTaxColumn = partnerTaxColumn;

			LoadInvoices();
		}

		private void LoadInvoices()
		{
			try
			{
				Mouse.OverrideCursor = Cursors.Wait;

				string normalizedTaxNumber = NormalizeTaxNumber(_partnerTaxNumber);

				if (string.IsNullOrWhiteSpace(normalizedTaxNumber))
				{
					MessageBox.Show(
						"A kiválasztott partnerhez nem tartozik értelmezhető adószám.",
						"Hiányzó adószám",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);

					// This runs inside the constructor, so the window closes once it has loaded;
					// the finally block still resets the cursor.
					Loaded += (_, _) => Close();
					return;
				}

				// Hyphens and spaces are stripped in SQL and NULL becomes an empty string, so
				// stored numbers compare like the digit-only input; only one of these two fixed
				// strings is ever interpolated into the query.
				string taxColumnExpression = _partnerTaxColumn == "customer_tax_number"
					? "replace(replace(coalesce(customer_tax_number, ''), '-', ''), ' ', '')"
					: "replace(replace(coalesce(supplier_tax_number, ''), '-', ''), ' ', '')";

				// For example, "12345678-2-42" normalizes to "12345678242", and the prefix
				// "12345678" also matches stored numbers with another suffix or none. An input
				// shorter than eight digits is used whole.
				string taxPrefix = normalizedTaxNumber.Length >= 8
					? normalizedTaxNumber.Substring(0, 8)
					: normalizedTaxNumber;

				List<NavPartnerInvoiceRow> rows = new();

				using var connection =
					DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString);

				using var command = connection.CreateCommand();

				// The column positions here fix the reader ordinals below, so reordering columns
				// needs both places changed together. The newest issue date comes first, with ties
				// broken by invoice number descending.
				command.CommandText = $@"
                    SELECT
                        invoice_number,
                        issue_date,
                        delivery_date,
                        payment_date,
                        invoice_direction,
                        invoice_operation,
                        supplier_name,
                        customer_name,
                        payment_method,
                        invoice_net_amount_huf,
                        invoice_vat_amount_huf,
                        invoice_gross_amount_huf,
                        currency_code,
                        exchange_rate,
                        invoice_net_amount,
                        invoice_gross_amount,
                        invoice_gross_amount_huf
                    FROM nav_invoice
                    WHERE {taxColumnExpression} = ?
                       OR substr({taxColumnExpression}, 1, 8) = ?
                    ORDER BY issue_date DESC, invoice_number DESC";

				// Positional placeholders are filled in order: parameter 0 is the full digit
				// string and parameter 1 is the prefix.
				command.Parameters.Add(command.CreateParameter() as object);
				command.Parameters[0].Value = normalizedTaxNumber;

				command.Parameters.Add(command.CreateParameter() as object);
				command.Parameters[1].Value = taxPrefix;

				using DuckDBDataReader reader = command.ExecuteReader();

				while (reader.Read())
				{
					// NULL text becomes an empty string and NULL HUF amounts become zero, so the
					// summary sum needs no null handling; the rate and foreign amounts stay
					// nullable so the display properties can show a dash.
					rows.Add(new NavPartnerInvoiceRow
					{
						InvoiceNumber = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
						IssueDate = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
						DeliveryDate = reader.IsDBNull(2) ? null : reader.GetDateTime(2),
						PaymentDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
						InvoiceDirection = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
						InvoiceOperation = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
						SupplierName = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
						CustomerName = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
						PaymentMethod = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
						NetAmountHuf = reader.IsDBNull(9) ? 0m : reader.GetDecimal(9),
						VatAmountHuf = reader.IsDBNull(10) ? 0m : reader.GetDecimal(10),
						GrossAmountHuf = reader.IsDBNull(11) ? 0m : reader.GetDecimal(11),
						CurrencyCode = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
						ExchangeRate = reader.IsDBNull(13) ? null : reader.GetDecimal(13),
						NetAmount = reader.IsDBNull(14) ? null : reader.GetDecimal(14),
						GrossAmount = reader.IsDBNull(15) ? null : reader.GetDecimal(15)
					});
				}

				// Because rows are ordered newest first, a missing name is taken from the newest
				// invoice's party on the matched side.
				if (string.IsNullOrWhiteSpace(_partnerName) && rows.Count > 0)
				{
					_partnerName = _partnerTaxColumn == "customer_tax_number"
						? rows.First().CustomerName
						: rows.First().SupplierName;
				}

				txtTitle.Text = string.IsNullOrWhiteSpace(_partnerName)
					? _partnerRoleDisplay + " partner számlái"
					: _partnerName + " számlái";

				txtSubtitle.Text =
					_partnerRoleDisplay + " adószám: " + _partnerTaxNumber;

				// For example, gross amounts of 1000, 2500 and 0 give a count of 3 and a total of
				// 3500, grouped by the current culture's number format.
				txtSummary.Text =
					$"{rows.Count:N0} db számla • {rows.Sum(x => x.GrossAmountHuf):N0} Ft bruttó összeg";

				dataGridInvoices.ItemsSource = rows;
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"Hiba történt a partner számláinak betöltése közben:\n\n" + ex.Message,
					"Hiba",
					MessageBoxButton.OK,
					MessageBoxImage.Error);

				Loaded += (_, _) => Close();
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		private void DataGridInvoices_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicks with no selected row, or on a row without an invoice number, do
			// nothing, since the preview is looked up by invoice number.
			if (dataGridInvoices.SelectedItem is not NavPartnerInvoiceRow row)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(row.InvoiceNumber))
			{
				return;
			}

			NavInvoicePreviewView previewWindow =
				new NavInvoicePreviewView(_connectionString, row.InvoiceNumber);

			previewWindow.Show();
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// For example, "12345678-2-42" becomes "12345678242", and null yields an empty string,
		/// which LoadInvoices treats as a missing tax number.
		/// </summary>
		private static string NormalizeTaxNumber(string taxNumber)
		{
			return new string(
				(taxNumber ?? string.Empty)
					.Where(char.IsDigit)
					.ToArray());
		}

		/// <summary>
		/// Grid row model; its display properties return a dash for domestic invoices, so the
		/// currency columns stay empty for them.
		/// </summary>
		private sealed class NavPartnerInvoiceRow
		{
			public string InvoiceNumber { get; set; } = string.Empty;

			public DateTime? IssueDate { get; set; }

			public DateTime? DeliveryDate { get; set; }

			public DateTime? PaymentDate { get; set; }

			public string InvoiceDirection { get; set; } = string.Empty;

			public string InvoiceOperation { get; set; } = string.Empty;

			public string SupplierName { get; set; } = string.Empty;

			public string CustomerName { get; set; } = string.Empty;

			public string PaymentMethod { get; set; } = string.Empty;

			public decimal NetAmountHuf { get; set; }

			public decimal VatAmountHuf { get; set; }

			public decimal GrossAmountHuf { get; set; }

			public string CurrencyCode { get; set; } = string.Empty;

			public decimal? ExchangeRate { get; set; }

			public decimal? NetAmount { get; set; }

			public decimal? GrossAmount { get; set; }

			/// <summary>
			/// Foreign means non-blank and not HUF in any letter case: "huf" and "" give false,
			/// "EUR" gives true.
			/// </summary>
			public bool HasForeignCurrency =>
				!string.IsNullOrWhiteSpace(CurrencyCode) &&
				!string.Equals(CurrencyCode, "HUF", StringComparison.OrdinalIgnoreCase);

			public string CurrencyCodeDisplay =>
				HasForeignCurrency ? CurrencyCode : "-";

			/// <summary>
			/// The rate shows four decimals and the amounts two; a foreign invoice with a NULL
			/// value still shows a dash.
			/// </summary>
			public string ExchangeRateDisplay =>
				HasForeignCurrency && ExchangeRate.HasValue
					? ExchangeRate.Value.ToString("N4")
					: "-";

			public string NetAmountDisplay =>
				HasForeignCurrency && NetAmount.HasValue
					? NetAmount.Value.ToString("N2")
					: "-";

			public string GrossAmountDisplay =>
				HasForeignCurrency && GrossAmount.HasValue
					? GrossAmount.Value.ToString("N2")
					: "-";
		}
	}
}
