/*
 * A value and display label pair for a support form choice.
 */
namespace NortaLio.Models
{
    public sealed class SupportSelectOption
    {
        /// <summary>
        /// Defaults to empty, so an option with no value is "" rather than null.
        /// </summary>
        public string Value { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
    }
}
