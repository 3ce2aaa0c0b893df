namespace NortaLio.ViewModels
{
    public enum TimingResultFilter { All, Delivery, Vat, Coverage }

    public enum PartnerResultFilter { All, Matches, GroupMemberMatches, Coverage, Reversals }

    public enum InvoiceGapResultFilter { All, Gaps, Coverage, Loaded }

    public enum CurrencyResultFilter { All, Matches, Rounding, Coverage }
}
