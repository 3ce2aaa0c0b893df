/*
 * Shows one NAV invoice, found by its invoice number in a DuckDB database, in a WPF window, and
 * can export it as an A4 PDF marked as a non-original preview. The constructor stores the
 * connection string and invoice number and then loads at once: LoadInvoiceData reads the header
 * row and its lines over a read-only connection into _invoiceData, and on success
 * DisplayInvoiceData writes formatted, translated values into the window's named text controls.
 * The PDF export reads both _invoiceData and those already formatted control texts, so it depends
 * on DisplayInvoiceData having run first.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using NortaLio.Services;
using DuckDB.NET.Data;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace NortaLio.Views
{
    public partial class NavInvoicePreviewView : Window
    {
        /// <summary>
        /// Passed to DatabaseConnectionHelper.CreateReadOnlyConnection, which treats a bare path as
        /// the Data Source, appends access_mode=READ_ONLY and returns the connection already open.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Bound as the single positional parameter of both the header query and the lines query,
        /// and shown in the not-found warning.
        /// </summary>
        private string _invoiceNumber;
        /// <summary>
        /// Stays null when no header row matches or when loading throws before the header is read;
        /// DisplayInvoiceData and the export both check for null and stop.
        /// </summary>
        private NavInvoiceData? _invoiceData;
        
        /// <summary>
        /// Both arguments are stored before loading because LoadInvoiceData reads them from the
        /// fields; the whole database read runs here on the UI thread, before the window is shown.
        /// </summary>
        public NavInvoicePreviewView(string connectionString, string invoiceNumber)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _invoiceNumber = invoiceNumber;
            
            // Configure QuestPDF
            QuestPDF.Settings.License = LicenseType.Community;
            
            // Runs after InitializeComponent so the named controls exist when DisplayInvoiceData
            // fills them.
            LoadInvoiceData();
        }

        /// <summary>
        /// Reads the header first and the lines only when a header was found, both through one
        /// connection that the outer using disposes. A found invoice is displayed, a missing one
        /// gives a warning and closes the window once it has loaded, and any exception shows its
        /// message while the window stays open. Database nulls become empty strings for text, null
        /// for dates and 0 for numbers.
        /// </summary>
        private void LoadInvoiceData()
        {
            try
            {
                // The wait cursor is reset on every path below, both after the query block and in
                // the catch.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                
                using (var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(_connectionString))
                {
                    // Load invoice header
                    using (var cmd = conn.CreateCommand())
                    {
                        // The ? is a positional parameter bound from _invoiceNumber below. LIMIT 1
                        // with no ORDER BY means that if several rows share the number, the query
                        // does not fix which one is returned.
                        cmd.CommandText = @"
                            SELECT 
                                invoice_number,
                                invoice_direction,
                                invoice_operation,
                                issue_date,
                                delivery_date,
                                payment_date,
                                payment_method,
                                supplier_name,
                                supplier_tax_number,
                                supplier_postal_code,
                                supplier_city,
                                customer_name,
                                customer_tax_number,
                                customer_postal_code,
                                customer_city,
                                invoice_net_amount_huf,
                                invoice_vat_amount_huf,
                                invoice_gross_amount_huf
                            FROM nav_invoice
                            WHERE invoice_number = ?
                            LIMIT 1";
                        
                        var param1 = cmd.CreateParameter();
                        param1.Value = _invoiceNumber;
                        cmd.Parameters.Add(param1);
                        
                        // Declared with using var inside this block, so the reader is closed at
                        // the block's end, before the lines command runs on the same connection.
                        using var reader = cmd.ExecuteReader();
                        // Only the first row is read; with no row _invoiceData stays null, which
                        // skips the lines query and leads to the not-found warning.
                        if (reader.Read())
                        {
                            // The ordinals 0 to 17 follow the SELECT list above, so reordering or
                            // inserting a column there means renumbering every index here.
                            _invoiceData = new NavInvoiceData
                            {
                                InvoiceNumber = reader.IsDBNull(0) ? "" : reader.GetString(0),
                                InvoiceDirection = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                InvoiceOperation = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                IssueDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3),
                                DeliveryDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                                PaymentDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                                PaymentMethod = reader.IsDBNull(6) ? "" : reader.GetString(6),
                                SupplierName = reader.IsDBNull(7) ? "" : reader.GetString(7),
                                SupplierTaxNumber = reader.IsDBNull(8) ? "" : reader.GetString(8),
                                SupplierPostalCode = reader.IsDBNull(9) ? "" : reader.GetString(9),
                                SupplierCity = reader.IsDBNull(10) ? "" : reader.GetString(10),
                                CustomerName = reader.IsDBNull(11) ? "" : reader.GetString(11),
                                CustomerTaxNumber = reader.IsDBNull(12) ? "" : reader.GetString(12),
                                CustomerPostalCode = reader.IsDBNull(13) ? "" : reader.GetString(13),
                                CustomerCity = reader.IsDBNull(14) ? "" : reader.GetString(14),
                                InvoiceNetAmountHUF = reader.IsDBNull(15) ? 0 : reader.GetDecimal(15),
                                InvoiceVatAmountHUF = reader.IsDBNull(16) ? 0 : reader.GetDecimal(16),
                                InvoiceGrossAmountHUF = reader.IsDBNull(17) ? 0 : reader.GetDecimal(17)
                            };
                        }
                    }
                    
                    // Load invoice lines
                    if (_invoiceData != null)
                    {
                        // Lines are linked to the header through nav_invoice.id, which the
                        // subquery finds again by invoice number, so the same value is bound a
                        // second time as this command's own parameter.
                        using var linesCmd = conn.CreateCommand();
                        linesCmd.CommandText = @"
                            SELECT 
                                line_number,
                                line_description,
                                quantity,
                                unit_of_measure,
                                unit_price_huf,
                                line_net_amount_huf,
                                line_vat_amount_huf,
                                line_gross_amount_huf
                            FROM nav_invoice_lines
                            WHERE nav_invoice_id = (SELECT id FROM nav_invoice WHERE invoice_number = ? LIMIT 1)
                            ORDER BY line_number";
                        
                        var linesParam = linesCmd.CreateParameter();
                        linesParam.Value = _invoiceNumber;
                        linesCmd.Parameters.Add(linesParam);
                        
                        using var linesReader = linesCmd.ExecuteReader();
                        // Rows arrive in line_number order, which becomes the order of both the
                        // grid and the PDF table; an invoice with no lines leaves the list empty.
                        while (linesReader.Read())
                        {
                            var line = new NavInvoiceLine
                            {
                                LineNumber = linesReader.IsDBNull(0) ? 0 : linesReader.GetInt32(0),
                                LineDescription = linesReader.IsDBNull(1) ? "" : linesReader.GetString(1),
                                Quantity = linesReader.IsDBNull(2) ? 0 : linesReader.GetDecimal(2),
                                UnitOfMeasure = linesReader.IsDBNull(3) ? "" : linesReader.GetString(3),
                                UnitPriceHUF = linesReader.IsDBNull(4) ? 0 : linesReader.GetDecimal(4),
                                LineNetAmountHUF = linesReader.IsDBNull(5) ? 0 : linesReader.GetDecimal(5),
                                LineVatAmountHUF = linesReader.IsDBNull(6) ? 0 : linesReader.GetDecimal(6),
                                LineGrossAmountHUF = linesReader.IsDBNull(7) ? 0 : linesReader.GetDecimal(7)
                            };
                            _invoiceData.Lines.Add(line);
                        }
                    }
                }
                
                // Reached only when both queries finished without throwing.
                Mouse.OverrideCursor = null;
                
                if (_invoiceData != null)
                {
                    DisplayInvoiceData();
                }
                else
                {
                    MessageBox.Show($"Nem található számla ezzel a számlaszámmal: {_invoiceNumber}", 
                        "Nincs találat", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Close is deferred until the window has loaded, because this runs from within
                    // the constructor's call chain, before the window has been shown.
                    Loaded += (s, e) => Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure in opening, querying or reading ends here; the window is not closed
                // and DisplayInvoiceData is not called, so the fields stay unfilled even if the
                // header had already been read before a failure while reading lines.
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a számla betöltése közben:\n\n{ex.Message}", 
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies _invoiceData into the named controls as display strings. The export later reuses
        /// these control texts, so a change of format or placeholder here also changes the PDF.
        /// </summary>
        private void DisplayInvoiceData()
        {
            if (_invoiceData == null) return;
            
            // Header
            txtInvoiceNumber.Text = $"Számlaszám: {_invoiceData.InvoiceNumber}";
            // Any direction other than exactly INBOUND, including an empty one, is shown as
            // KIMENŐ.
            txtInvoiceDirection.Text = _invoiceData.InvoiceDirection == "INBOUND" ? "BEJÖVŐ" : "KIMENŐ";
            txtInvoiceOperation.Text = TranslateInvoiceOperation(_invoiceData.InvoiceOperation);
            
            // Dates
            txtIssueDate.Text = _invoiceData.IssueDate?.ToString("yyyy-MM-dd") ?? "-";
            // As with the issue date, a null date shows the placeholder - and a present one uses
            // the year-month-day pattern.
            txtDeliveryDate.Text = _invoiceData.DeliveryDate?.ToString("yyyy-MM-dd") ?? "-";
            txtPaymentDate.Text = _invoiceData.PaymentDate?.ToString("yyyy-MM-dd") ?? "-";
            txtPaymentMethod.Text = TranslatePaymentMethod(_invoiceData.PaymentMethod);
            
            // Supplier
            txtSupplierName.Text = _invoiceData.SupplierName;
            // The Adószám: prefix is written even when the tax number is empty.
            txtSupplierTaxNumber.Text = $"Adószám: {_invoiceData.SupplierTaxNumber}";
            var supplierAddr = FormatAddress(_invoiceData.SupplierPostalCode, _invoiceData.SupplierCity);
            // The - placeholder is what the export checks to leave the address out of the PDF.
            txtSupplierAddress.Text = string.IsNullOrEmpty(supplierAddr) ? "-" : supplierAddr;
            
            // Customer
            txtCustomerName.Text = _invoiceData.CustomerName;
            txtCustomerTaxNumber.Text = $"Adószám: {_invoiceData.CustomerTaxNumber}";
            var customerAddr = FormatAddress(_invoiceData.CustomerPostalCode, _invoiceData.CustomerCity);
            txtCustomerAddress.Text = string.IsNullOrEmpty(customerAddr) ? "-" : customerAddr;
            
            // Amounts
            txtNetAmount.Text = $"{_invoiceData.InvoiceNetAmountHUF:N0} Ft";
            // Like the net amount, N0 uses the current culture's group separator and no decimal
            // places, so 1234567 shows as 1,234,567 Ft under an English culture.
            txtVatAmount.Text = $"{_invoiceData.InvoiceVatAmountHUF:N0} Ft";
            txtGrossAmount.Text = $"{_invoiceData.InvoiceGrossAmountHUF:N0} Ft";
            
            // Lines
            dataGridLines.ItemsSource = _invoiceData.Lines;
            
            // Update title
            Title = $"Számla előnézet - {_invoiceData.InvoiceNumber}";
        }

        /// <summary>
        /// Joins whichever of postal code and city are non-blank with a space: 1051 and Budapest
        /// give 1051 Budapest, only Budapest gives Budapest, and two blanks give an empty string,
        /// which the callers replace with -.
        /// </summary>
        private string FormatAddress(string postalCode, string city)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(postalCode)) parts.Add(postalCode);
            if (!string.IsNullOrWhiteSpace(city)) parts.Add(city);
            return parts.Count > 0 ? string.Join(" ", parts) : "";
        }

        /// <summary>
        /// Maps the operation codes to Hungarian labels; matching is exact and case-sensitive, and
        /// an unknown or empty code is shown unchanged.
        /// </summary>
        private string TranslateInvoiceOperation(string operation)
        {
            return operation switch
            {
                "CREATE" => "EREDETI",
                "MODIFY" => "MÓDOSÍTÓ",
                "STORNO" => "STORNÓ",
                _ => operation
            };
        }

        /// <summary>
        /// Maps the payment codes to Hungarian labels; matching is case-sensitive, so a lowercase
        /// transfer or an empty value is shown as it is.
        /// </summary>
        private string TranslatePaymentMethod(string method)
        {
            return method switch
            {
                "TRANSFER" => "Átutalás",
                "CASH" => "Készpénz",
                "CARD" => "Bankkártya",
                "VOUCHER" => "Utalvány",
                "OTHER" => "Egyéb",
                _ => method
            };
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// Builds the PDF with QuestPDF's fluent API and writes it to a file the user picks. Names,
        /// tax numbers and lines come from _invoiceData, while direction, operation, addresses,
        /// dates, payment method and totals are read from the window's controls, so the PDF shows
        /// exactly what DisplayInvoiceData put there.
        /// </summary>
        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Null when loading found no invoice or failed before the header was read.
            if (_invoiceData == null)
            {
                MessageBox.Show("Nincs exportálható számla adat.", 
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            try
            {
                // The default name joins the invoice number with the current local time to the
                // second, so repeated exports of the same invoice get distinct names.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Számla_{_invoiceData.InvoiceNumber}_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "Számla PDF mentése"
                };
                
                // ShowDialog returns bool?, so a cancelled or dismissed dialog (false or null)
                // ends the export without any message.
                if (saveDialog.ShowDialog() != true)
                    return;
                
                // Set only after the dialog closes, so the wait cursor does not show while the
                // user chooses a file.
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
                
                // The nested lambdas describe the layout and are run while GeneratePdf builds the
                // file, on this thread, so their reads of the window's controls happen on the UI
                // thread.
                Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // Size and margin are in QuestPDF's default unit, points, so the content
                        // area is A4 less 40 points on each side.
                        page.Size(PageSizes.A4);
                        page.Margin(40);
                        page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));
                        
                        // Watermark
                        page.Background()
                            .AlignMiddle()
                            .AlignCenter()
                            .Rotate(-45)
                            .Text("NEM EREDETI")
                            .FontSize(80)
                            .Bold()
                            .FontColor(Colors.Red.Lighten4);
                        
                        // Header
                        page.Header().Column(column =>
                        {
                            // QuestPDF repeats the page header on every page, so this warning box
                            // appears at the top of each page of a long invoice.
                            column.Item().Border(2).BorderColor(Colors.Orange.Darken2)
                                .Background(Colors.Orange.Lighten4)
                                .Padding(15)
                                .AlignCenter()
                                .Column(innerCol =>
                                {
                                    innerCol.Item().Text("⚠️ SZÁMLA ELŐNÉZET ⚠️")
                                        .FontSize(18).Bold().FontColor(Colors.Orange.Darken3);
                                    innerCol.Item().PaddingTop(4).Text("Ez nem az eredeti számla, csupán a NAV adatainak vizuális megjelenítése")
                                        .FontSize(9).FontColor(Colors.Orange.Darken2);
                                });
                        });
                        
                        // Content
                        page.Content().PaddingTop(10).Column(column =>
                        {
                            // Title + Badges
                            column.Item().PaddingBottom(20).Column(titleCol =>
                            {
                                titleCol.Item().Text("SZÁMLA")
                                    .FontSize(24).Bold().FontColor(Colors.Blue.Darken2);
                                titleCol.Item().PaddingTop(6).Text($"Számlaszám: {_invoiceData.InvoiceNumber}")
                                    .FontSize(16).SemiBold();
                                
                                // The badges reuse the translated direction and operation labels
                                // from the window instead of translating the codes again.
                                titleCol.Item().PaddingTop(8).Row(badgeRow =>
                                {
                                    badgeRow.AutoItem().Border(1).BorderColor(Colors.Blue.Medium)
                                        .Background(Colors.Blue.Lighten4)
                                        .PaddingHorizontal(6).PaddingVertical(3)
                                        .Text(txtInvoiceDirection.Text)
                                        .FontSize(9).SemiBold().FontColor(Colors.Blue.Darken2);
                                    badgeRow.AutoItem().PaddingLeft(6).Border(1).BorderColor(Colors.Green.Medium)
                                        .Background(Colors.Green.Lighten4)
                                        .PaddingHorizontal(6).PaddingVertical(3)
                                        .Text(txtInvoiceOperation.Text)
                                        .FontSize(9).SemiBold().FontColor(Colors.Green.Darken2);
                                });
                            });
                            
                            // Supplier & Customer
                            column.Item().PaddingBottom(20).Row(row =>
                            {
                                // Supplier
                                row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten1)
                                    .Background(Colors.Grey.Lighten4).Padding(12).Column(supplierCol =>
                                    {
                                        supplierCol.Item().Text("🏭 SZÁLLÍTÓ")
                                            .FontSize(11).SemiBold().FontColor(Colors.Grey.Darken2);
                                        supplierCol.Item().PaddingTop(6).Text(_invoiceData.SupplierName)
                                            .FontSize(13).Bold();
                                        supplierCol.Item().PaddingTop(4).Text($"Adószám: {_invoiceData.SupplierTaxNumber}")
                                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                                        // The - placeholder from DisplayInvoiceData marks a
                                        // missing address, so this line is left out instead of
                                        // printing a lone dash.
                                        if (!string.IsNullOrEmpty(txtSupplierAddress.Text) && txtSupplierAddress.Text != "-")
                                        {
                                            supplierCol.Item().PaddingTop(4).Text(txtSupplierAddress.Text)
                                                .FontSize(10).FontColor(Colors.Grey.Darken1);
                                        }
                                    });
                                
                                // A fixed 15-point gap between the two equal-width relative boxes
                                // for supplier and customer.
                                row.ConstantItem(15);
                                
                                // Customer
                                row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten1)
                                    .Background(Colors.Grey.Lighten4).Padding(12).Column(customerCol =>
                                    {
                                        customerCol.Item().Text("👤 VEVŐ")
                                            .FontSize(11).SemiBold().FontColor(Colors.Grey.Darken2);
                                        customerCol.Item().PaddingTop(6).Text(_invoiceData.CustomerName)
                                            .FontSize(13).Bold();
                                        customerCol.Item().PaddingTop(4).Text($"Adószám: {_invoiceData.CustomerTaxNumber}")
                                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                                        if (!string.IsNullOrEmpty(txtCustomerAddress.Text) && txtCustomerAddress.Text != "-")
                                        {
                                            customerCol.Item().PaddingTop(4).Text(txtCustomerAddress.Text)
                                                .FontSize(10).FontColor(Colors.Grey.Darken1);
                                        }
                                    });
                            });
                            
                            // Dates
                            column.Item().PaddingBottom(20).Border(1).BorderColor(Colors.Grey.Lighten1)
                                .Background(Colors.Grey.Lighten4).Padding(12).Row(dateRow =>
                                {
                                    // Four equal relative columns; each value is the window's
                                    // text, so a missing date prints as -.
                                    dateRow.RelativeItem().Column(issueCol =>
                                    {
                                        issueCol.Item().Text("Kiállítás dátuma").FontSize(9).FontColor(Colors.Grey.Darken1);
                                        issueCol.Item().PaddingTop(4).Text(txtIssueDate.Text).FontSize(11).SemiBold();
                                    });
                                    
                                    dateRow.RelativeItem().Column(deliveryCol =>
                                    {
                                        deliveryCol.Item().Text("Teljesítés dátuma").FontSize(9).FontColor(Colors.Grey.Darken1);
                                        deliveryCol.Item().PaddingTop(4).Text(txtDeliveryDate.Text).FontSize(11).SemiBold();
                                    });
                                    
                                    dateRow.RelativeItem().Column(paymentCol =>
                                    {
                                        paymentCol.Item().Text("Fizetési határidő").FontSize(9).FontColor(Colors.Grey.Darken1);
                                        paymentCol.Item().PaddingTop(4).Text(txtPaymentDate.Text).FontSize(11).SemiBold();
                                    });
                                    
                                    dateRow.RelativeItem().Column(methodCol =>
                                    {
                                        methodCol.Item().Text("Fizetési mód").FontSize(9).FontColor(Colors.Grey.Darken1);
                                        methodCol.Item().PaddingTop(4).Text(txtPaymentMethod.Text).FontSize(11).SemiBold();
                                    });
                                });
                            
                            // Lines table
                            if (_invoiceData.Lines.Count > 0)
                            {
                                // The whole section, its title included, is left out when the
                                // invoice has no lines.
                                column.Item().PaddingBottom(20).Column(linesCol =>
                                {
                                    linesCol.Item().PaddingBottom(8).Text("📦 Számla tételek")
                                        .FontSize(14).SemiBold();
                                    
                                    linesCol.Item().Table(table =>
                                    {
                                        // These six definitions must match the six header cells
                                        // and the six cells added per line below; QuestPDF fills
                                        // cells left to right and row by row, so one extra or
                                        // missing cell shifts every following cell. Only the
                                        // description column stretches, the other five take 330
                                        // points together.
                                        table.ColumnsDefinition(cols =>
                                        {
                                            cols.ConstantColumn(40);
                                            cols.RelativeColumn(3);
                                            cols.ConstantColumn(70);
                                            cols.ConstantColumn(50);
                                            cols.ConstantColumn(80);
                                            cols.ConstantColumn(90);
                                        });
                                        
                                        // A table header is repeated at the top of each page the
                                        // table continues onto.
                                        table.Header(header =>
                                        {
                                            header.Cell().Element(HeaderCellStyle).Text("#").SemiBold().FontSize(9);
                                            header.Cell().Element(HeaderCellStyle).Text("Megnevezés").SemiBold().FontSize(9);
                                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("Mennyiség").SemiBold().FontSize(9);
                                            header.Cell().Element(HeaderCellStyle).Text("ME").SemiBold().FontSize(9);
                                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("Egységár (Ft)").SemiBold().FontSize(9);
                                            header.Cell().Element(HeaderCellStyle).AlignRight().Text("Nettó (Ft)").SemiBold().FontSize(9);
                                            
                                            // Static local function applied through Element so
                                            // every header cell gets the same border, background
                                            // and padding.
                                            static IContainer HeaderCellStyle(IContainer container) =>
                                                container.BorderBottom(2).BorderColor(Colors.Blue.Darken2)
                                                    .Background(Colors.Blue.Lighten4).PaddingVertical(6).PaddingHorizontal(4);
                                        });
                                        
                                        // Quantity is printed with two decimal places, while unit
                                        // price and net amount use N0 and show whole forints only.
                                        foreach (var line in _invoiceData.Lines)
                                        {
                                            table.Cell().Element(DataCellStyle).Text(line.LineNumber.ToString()).FontSize(9);
                                            table.Cell().Element(DataCellStyle).Text(line.LineDescription).FontSize(9);
                                            table.Cell().Element(DataCellStyle).AlignRight().Text(line.Quantity.ToString("N2")).FontSize(9);
                                            table.Cell().Element(DataCellStyle).Text(line.UnitOfMeasure).FontSize(9);
                                            table.Cell().Element(DataCellStyle).AlignRight().Text(line.UnitPriceHUF.ToString("N0")).FontSize(9);
                                            table.Cell().Element(DataCellStyle).AlignRight().Text(line.LineNetAmountHUF.ToString("N0")).FontSize(9).SemiBold();
                                            
                                            // Declared inside the loop body, but as a local
                                            // function it can be used by the calls above it in the
                                            // same body.
                                            static IContainer DataCellStyle(IContainer container) =>
                                                container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                                    .PaddingVertical(4).PaddingHorizontal(4);
                                        }
                                    });
                                });
                            }
                            
                            // Summary
                            column.Item().Border(2).BorderColor(Colors.Blue.Darken2)
                                .Background(Colors.Blue.Lighten5).Padding(16).Column(summaryCol =>
                                {
                                    // The totals are the header's amount fields as formatted on
                                    // screen, not a sum of the printed lines.
                                    summaryCol.Item().Row(netRow =>
                                    {
                                        netRow.RelativeItem().Text("Nettó összeg:").FontSize(13);
                                        netRow.AutoItem().Text(txtNetAmount.Text).FontSize(13).SemiBold();
                                    });
                                    
                                    summaryCol.Item().PaddingTop(6).Row(vatRow =>
                                    {
                                        vatRow.RelativeItem().Text("ÁFA összeg:").FontSize(13);
                                        vatRow.AutoItem().Text(txtVatAmount.Text).FontSize(13).SemiBold();
                                    });
                                    
                                    summaryCol.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Blue.Darken2);
                                    
                                    summaryCol.Item().PaddingTop(10).Row(grossRow =>
                                    {
                                        grossRow.RelativeItem().Text("Fizetendő (bruttó):")
                                            .FontSize(16).Bold().FontColor(Colors.Blue.Darken2);
                                        grossRow.AutoItem().Text(txtGrossAmount.Text)
                                            .FontSize(18).Bold().FontColor(Colors.Blue.Darken2);
                                    });
                                });
                        });
                        
                        // Footer
                        page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2)
                            .PaddingTop(8).Row(row =>
                            {
                                // The product label and assembly version appear in the footer of
                                // every page.
                                row.RelativeItem().AlignLeft()
                                    .Text($"Business Data Wizard v{version} • NAV Számla előnézet")
                                    .FontSize(8).FontColor(Colors.Grey.Medium);
                                
                                // CurrentPageNumber and TotalPages are filled in by QuestPDF
                                // during layout, giving for example Oldal 2 / 3.
                                row.RelativeItem().AlignCenter()
                                    .Text(text =>
                                    {
                                        text.Span("Oldal ").FontSize(8);
                                        text.CurrentPageNumber().FontSize(8);
                                        text.Span(" / ").FontSize(8);
                                        text.TotalPages().FontSize(8);
                                    });
                                
                                // The printed date is the day of export, not any date from the
                                // invoice.
                                row.RelativeItem().AlignRight()
                                    .Text($"{DateTime.Now:yyyy. MM. dd.}")
                                    .FontSize(8).FontColor(Colors.Grey.Medium);
                            });
                    });
                })
                .GeneratePdf(saveDialog.FileName);
                
                // Reset before the message box so the normal cursor shows while the user answers.
                Mouse.OverrideCursor = null;
                
                var result = MessageBox.Show(
                    $"A PDF fájl sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n\nSzeretné megnyitni a fájlt?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                
                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute lets the shell open the PDF with its associated program;
                        // any failure to start it is swallowed, since the file has already been
                        // written.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Covers failures from the dialog, the layout and writing the file; the cursor is
                // restored and the message shown, with no retry.
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba történt a PDF export során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
