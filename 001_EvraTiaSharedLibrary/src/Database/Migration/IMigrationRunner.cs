namespace EvraTia.Shared.Library.Database.Migration;

/// <summary>
/// Adatbázis-migrációs szkriptek végrehajtója.
/// </summary>
public interface IMigrationRunner
{
    /// <summary>
    /// A megadott kapcsolati karakterláncon keresztül végrehajtja a függő migrációs
    /// szkripteket (pl. <c>schema_migrations</c> táblában még nem rögzített verziók).
    /// </summary>
    /// <param name="connectionString">
    /// PostgreSQL kapcsolati karakterlánc.
    /// </param>
    /// <param name="scripts">Alkalmazandó migrációs szkriptek.</param>
    /// <param name="module">Ha <c>null</c>, visszafelé kompatibilis mód: <c>public.schema_migrations</c> tábla, <c>module</c> oszlop nélkül.</param>
    /// <param name="cancellationToken">Megszakítási jelző.</param>
    Task<MigrationResult> MigrateAsync(
        string connectionString,
        IReadOnlyList<MigrationScript> scripts,
        string? module = null,
        CancellationToken cancellationToken = default);
}
