namespace NortaLio.Models
{
    /// <summary>
    /// How MUS sampling treats negative values. Stored by name.
    /// </summary>
    public enum NegativeValueHandling
    {
        ExcludeNegative,
        UseAbsolute
    }
}
