namespace NortaLio.Models
{
    public enum ComparisonDirection
    {
        INBOUND,
        OUTBOUND
    }

    /// <summary>
    /// Which book field is matched with the NAV invoice number.
    /// </summary>
    public enum MatchKeyMode
    {
        PuazoToKey,
        Bizszam
    }
}
