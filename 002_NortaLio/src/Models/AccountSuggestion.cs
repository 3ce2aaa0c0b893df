namespace NortaLio.Models
{
    /// <summary>
    /// ToString returns only Kod, so lists and text boxes that call ToString display the code.
    /// </summary>
    public record AccountSuggestion(string Kod, string Nev)
    {
        // Keep ToString() as the short code only.
        public override string ToString() => Kod;
    }
}
