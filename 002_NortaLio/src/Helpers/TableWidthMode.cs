/*
 * Selects between the Percent and Dxa kinds of table width.
 */
namespace NortaLio.Helpers
{
    public enum TableWidthMode
    {
        Percent,
        Dxa
    }
}
