namespace EvraTia.Shared.Library.Database.Migration;

/// <summary>
/// Egyetlen adatbázis-migrációs szkript verziósított reprezentálása.
/// </summary>
/// <param name="Version">Egész szám, amely meghatározza a migrációk sorrendjét.</param>
/// <param name="Name">Emberi olvasásra alkalmas migrációs név.</param>
/// <param name="Sql">A végrehajtandó SQL szkript szövege.</param>
public sealed record MigrationScript(int Version, string Name, string Sql);
