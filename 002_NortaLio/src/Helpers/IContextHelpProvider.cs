namespace NortaLio.Helpers
{
    /// <summary>
    /// A view that has a page in the user documentation.
    /// </summary>
    public interface IContextHelpProvider
    {
        string DocumentationPath { get; }
    }
}
