/*
 * Plain data holders for one invoice header and its line items. NavInvoiceData carries the
 * parties, dates, direction, operation, payment method and HUF totals, and owns a list of
 * NavInvoiceLine entries, each holding a quantity, a unit price and HUF net, VAT and gross
 * amounts. Neither type computes or checks anything, so totals and line amounts are stored exactly
 * as given.
 */
using System.Windows;

using NortaLio.Services;

using DuckDB.NET.Data;

namespace NortaLio.Views
{
	public class NavInvoiceData
	{
		public string InvoiceNumber { get; set; } = "";
		public DateTime? IssueDate { get; set; }
		public DateTime? DeliveryDate { get; set; }
		public DateTime? PaymentDate { get; set; }

		public string InvoiceDirection { get; set; } = "";
		public string InvoiceOperation { get; set; } = "";
		public string PaymentMethod { get; set; } = "";

		public string SupplierName { get; set; } = "";
		public string SupplierTaxNumber { get; set; } = "";
		public string SupplierPostalCode { get; set; } = "";
		public string SupplierCity { get; set; } = "";

		public string CustomerName { get; set; } = "";
		public string CustomerTaxNumber { get; set; } = "";
		public string CustomerPostalCode { get; set; } = "";
		public string CustomerCity { get; set; } = "";

		public decimal InvoiceNetAmountHUF { get; set; }
		public decimal InvoiceVatAmountHUF { get; set; }
		public decimal InvoiceGrossAmountHUF { get; set; }

		/// <summary>
		/// Starts as an empty list, so callers can add lines without a null check.
		/// </summary>
		public List<NavInvoiceLine> Lines { get; set; } = new();
	}

	public class NavInvoiceLine
	{
		public int LineNumber { get; set; }
		public string LineDescription { get; set; } = "";
		public decimal Quantity { get; set; }
		public string UnitOfMeasure { get; set; } = "";
		public decimal UnitPriceHUF { get; set; }
		public decimal LineNetAmountHUF { get; set; }
		public decimal LineVatAmountHUF { get; set; }
		public decimal LineGrossAmountHUF { get; set; }
	}

}
