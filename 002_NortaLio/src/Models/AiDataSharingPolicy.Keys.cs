namespace NortaLio.Models;

public sealed partial class AiDataSharingPolicy
{
    /// <summary>
    /// Keeps the allowed keys only, once each, in the order of the allowed list.
    /// </summary>
    private static string[] RestrictKeys(string[] keys, IReadOnlyList<string> allowed)
        => allowed.Where(key => keys.Contains(key, StringComparer.Ordinal)).ToArray();
}
