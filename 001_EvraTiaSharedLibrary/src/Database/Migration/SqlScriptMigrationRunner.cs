/*
 * Applies versioned SQL scripts to a PostgreSQL database over one connection and records each
 * applied version in public.schema_migrations. MigrateAsync creates the tracking table if it is
 * absent, reads the versions already recorded, then runs the remaining scripts in ascending
 * version order. Each script runs in its own transaction together with its tracking insert. The
 * optional module value picks one of two table layouts and is passed through table creation, the
 * version query and the insert, so all three must agree. Errors other than cancellation come back
 * as a failed MigrationResult, while cancellation propagates to the caller.
 */
using System.Data.Common;
using Npgsql;

namespace EvraTia.Shared.Library.Database.Migration;

/// <summary>
/// Alapértelmezett megvalósítás: embedded SQL szkriptek végrehajtása PostgreSQL adatbázisra.
/// </summary>
/// <remarks>
/// A <c>public.schema_migrations</c> tábla létrehozása és karbantartása az ebben a
/// libraryben megvalósított migrációs futtatás ellátásában történik.
/// </remarks>
public sealed class SqlScriptMigrationRunner : IMigrationRunner
{
    // ----------------------------------------------------------------
    // SQL – schema_migrations tábla létrehozása
    // ----------------------------------------------------------------
    private const string CreateLegacyTableSql =
        """
        CREATE TABLE IF NOT EXISTS public.schema_migrations (
            version    INTEGER      NOT NULL PRIMARY KEY,
            name       TEXT         NOT NULL,
            applied_at TIMESTAMPTZ  NOT NULL DEFAULT now()
        );
        """;

    /// <summary>
    /// Keyed by module and version, so the same version number can be recorded once per module. It
    /// uses the same table name as the legacy layout, and IF NOT EXISTS leaves whichever layout
    /// already exists unchanged.
    /// </summary>
    private const string CreateModuleTableSql =
        """
        CREATE TABLE IF NOT EXISTS public.schema_migrations (
            module     TEXT         NOT NULL,
            version    INTEGER      NOT NULL,
            name       TEXT         NOT NULL,
            applied_at TIMESTAMPTZ  NOT NULL DEFAULT now(),
            PRIMARY KEY (module, version)
        );
        """;

    /// <inheritdoc />
    public async Task<MigrationResult> MigrateAsync(
        string connectionString,
        IReadOnlyList<MigrationScript> scripts,
        string? module = null,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns success with zero applied without opening a connection, so
        // IsAlreadyCurrent is true and the tracking table is not touched.
        if (scripts.Count == 0)
            return MigrationResult.Success(0);

        try
        {
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // 1. Migrációs tábla biztosítása
            await EnsureMigrationsTableAsync(connection, module, cancellationToken).ConfigureAwait(false);

            // 2. Már alkalmazott verziók lekérdezése
            var applied = await GetAppliedVersionsAsync(connection, module, cancellationToken).ConfigureAwait(false);

            // 3. Függő szkriptek kiszűrése és rendezése
            var pending = scripts
                .Where(s => !applied.Contains(s.Version))
                .OrderBy(s => s.Version)
                .ToList();

            // 4. Szkriptek egyenkénti, tranzakciós futtatása
            var insertSql = BuildInsertSql(module);

            // Scripts are applied one at a time. If one fails, the scripts before it stay
            // committed and later ones are not attempted. The resulting Failure carries only the
            // message, not how many scripts were applied.
            foreach (var script in pending)
            {
                // The script and its tracking row share this transaction, so a version is recorded
                // only if its own SQL commits with it.
                await using var tx = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

                try
                {
                    // A blank script is not executed but is still recorded, so its version counts
                    // as applied and is included in AppliedCount.
                    if (!string.IsNullOrWhiteSpace(script.Sql))
                    {
                        await using var scriptCmd = new NpgsqlCommand(script.Sql, connection, tx);
                        await scriptCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    }

                    await using var recordCmd = new NpgsqlCommand(insertSql, connection, tx);

                    // 3 paraméteres query (module oszlop) vagy 2 paraméteres (nélküle)
                    if (module is not null)
                        recordCmd.Parameters.AddWithValue("module", module);

                    // These parameter names must match the placeholders produced by
                    // BuildInsertSql; the module parameter is added above only in module mode.
                    recordCmd.Parameters.AddWithValue("version", script.Version);
                    recordCmd.Parameters.AddWithValue("name", script.Name);

                    await recordCmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Rollback uses CancellationToken.None so that a cancelled token cannot skip
                    // undoing the failed script. The original exception is then rethrown to the
                    // outer handlers.
                    await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
            }

            return MigrationResult.Success(pending.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here; without this clause the general catch below would
            // turn it into a Failure result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, such as a failed script, a connection error or a duplicate-key
            // insert, becomes a Failure that holds only the exception message.
            return MigrationResult.Failure(ex.Message);
        }
    }

    // ----------------------------------------------------------------
    // Segédfüggvények
    // ----------------------------------------------------------------

    /// <summary><c>public.schema_migrations</c> tábla létrehozása, ha még nem létezik.</summary>
    private static async Task EnsureMigrationsTableAsync(
        NpgsqlConnection connection,
        string? module,
        CancellationToken ct)
    {
        // The layout is chosen by whether module is null alone, so an empty string still selects
        // module mode.
        var sql = module is not null ? CreateModuleTableSql : CreateLegacyTableSql;

        await using var cmd = new NpgsqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Lekérdezi az összes már alkalmazott migrációs verzió számát.</summary>
    private static async Task<HashSet<int>> GetAppliedVersionsAsync(
        NpgsqlConnection connection,
        string? module,
        CancellationToken ct)
    {
        var versions = new HashSet<int>();

        // In module mode only that module's rows count. For example, version 3 recorded for one
        // module does not mark version 3 of another module as applied.
        var sql = module is not null
            ? "SELECT version FROM public.schema_migrations WHERE module = @module ORDER BY version;"
            : "SELECT version FROM public.schema_migrations ORDER BY version;";

        await using var cmd = new NpgsqlCommand(sql, connection);

        if (module is not null)
            cmd.Parameters.AddWithValue("module", module);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            versions.Add(reader.GetInt32(0));

        return versions;
    }

    /// <summary>Visszaadja az <c>INSERT INTO public.schema_migrations</c> SQL-t (module opcionális).</summary>
    private static string BuildInsertSql(string? module)
    {
        // Returns the insert that matches the layout chosen in EnsureMigrationsTableAsync; the
        // caller supplies @module only when module is not null.
        return module is null
            ? "INSERT INTO public.schema_migrations (version, name) VALUES (@version, @name);"
            : "INSERT INTO public.schema_migrations (module, version, name) VALUES (@module, @version, @name);";
    }
}
