namespace EvraTia.Shared.Library.Database.Migration;

/// <summary>
/// Egy adatbázis-migráció végeredménye.
/// </summary>
public sealed record MigrationResult
{
    /// <summary>
    /// Igaz, ha a migrációs folyamat – hibásodási helyzet nélkül – lefutott.
    /// </summary>
    public required bool IsSuccess { get; init; }

    /// <summary>
    /// Hány újonnan alkalmazott migrációs szkript volt.
    /// Ha <c>IsSuccess</c> igaz és ez 0, akkor az adatbázis már naprakész volt.
    /// </summary>
    public int AppliedCount { get; init; }

    /// <summary>
    /// Hibaesetben a hibaüzenet.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Igaz, ha a migráció lefutott, de nem volt mit alkalmazni.
    /// </summary>
    public bool IsAlreadyCurrent => IsSuccess && AppliedCount == 0;

    /// <summary>Sikeres eredmény kivitelezése.</summary>
    public static MigrationResult Success(int appliedCount) =>
        new() { IsSuccess = true, AppliedCount = appliedCount };

    /// <summary>Hibás eredmény kivitelezése.</summary>
    public static MigrationResult Failure(string errorMessage) =>
        new() { IsSuccess = false, ErrorMessage = errorMessage };
}
