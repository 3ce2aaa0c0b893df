namespace NortaLio.ViewModels
{
    // The first member is the default, the view model's "_" arm: the differences (for the gaps, the series rows that are not loaded).
    public enum TimingResultFilter { Differences, All, Delivery, Vat, Coverage }

    public enum PartnerResultFilter { Differences, All, Matches, GroupMemberMatches, Coverage, Reversals }

    public enum InvoiceGapResultFilter { NotLoaded, All, Gaps, Coverage, Loaded }

    public enum CurrencyResultFilter { Differences, All, Matches, Rounding, Coverage }
}
