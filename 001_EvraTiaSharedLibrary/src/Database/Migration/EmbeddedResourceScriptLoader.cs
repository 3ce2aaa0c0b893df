using System.Reflection;
using System.Text.RegularExpressions;

namespace EvraTia.Shared.Library.Database.Migration;

/// <summary>
/// Embedded assembly erőforrásokból tölti be a SQL migrációs szkripteket.
/// </summary>
public static class EmbeddedResourceScriptLoader
{
    /// <summary>
    /// Matches names such as "V12__Add_users.sql" and captures the version digits and the name
    /// text; the match is case-insensitive.
    /// </summary>
    private static readonly Regex ScriptNamePattern =
        new(@"V(\d+)__(.+)\.sql$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Betölti az embedded resource-okból a SQL migrációs szkripteket.
    /// </summary>
    /// <param name="assembly">Az assembly, amelybe a .sql fájlok vannak beágyazva.</param>
    /// <param name="resourcePrefix">Erőforrás prefix (pl. "EvraTia.Shared.Library.Database.Migration.Scripts").</param>
    public static IReadOnlyList<MigrationScript> LoadFromAssembly(Assembly assembly, string resourcePrefix)
    {
        // A trailing dot is added so the prefix covers whole namespace segments only.
        var prefix = resourcePrefix.EndsWith('.') ? resourcePrefix : resourcePrefix + ".";
        var scripts = new List<MigrationScript>();

        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            if (!resourceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var shortName = resourceName.Substring(prefix.Length);
            var match = ScriptNamePattern.Match(shortName);

            // Resources under the prefix that do not follow the pattern are silently skipped.
            if (!match.Success)
                continue;

            // This can throw OverflowException for digit runs beyond the int range. Duplicate
            // versions are not rejected here.
            var version = int.Parse(match.Groups[1].Value);
            // Underscores become spaces, e.g. "Add_users" becomes "Add users".
            var name = match.Groups[2].Value.Replace('_', ' ');

            using var stream = assembly.GetManifestResourceStream(resourceName)!;
            using var reader = new System.IO.StreamReader(stream);
            var sql = reader.ReadToEnd();

            scripts.Add(new MigrationScript(version, name, sql));
        }

        var result = new List<MigrationScript>();
        // Ordering by version only; the order among equal versions is left unspecified.
        result.AddRange(scripts.OrderBy(s => s.Version));
        return result.AsReadOnly();
    }
}
