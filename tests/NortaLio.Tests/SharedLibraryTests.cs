/*
 * Integration tests for the shared library: one runs the SQL migration runner against a fresh
 * PostgreSQL database on the server named by NORTALIO_TEST_PG, and one checks that the Markdown
 * parser splits text around a pipe table. The migration test loads two embedded scripts, applies
 * them, reruns to see nothing reapplied, inspects schema_migrations and a seeded row, then appends
 * a broken third script to check that the failure is reported. Each run creates its own uniquely
 * named database, so runs share no migration state.
 */
using EvraTia.Shared.Library.Database.Migration;
using EvraTia.Shared.Library.UI;
using Npgsql;

namespace NortaLio.Tests;

public class SharedLibraryTests
{
    /// <summary>Set by .ci/run to the PostgreSQL server it starts on localhost.</summary>
    private static readonly string? PostgresConnection = Environment.GetEnvironmentVariable("NORTALIO_TEST_PG");

    [Fact]
    public async Task MigrationRunnerAppliesEmbeddedScriptsOnceAndReportsAFailingScript()
    {
        // Fails rather than skips when the variable is missing.
        Assert.False(string.IsNullOrEmpty(PostgresConnection), "NORTALIO_TEST_PG is not set; .ci/run starts PostgreSQL.");
        // A GUID without dashes, cut to 12 hex characters, gives a lowercase name that can be
        // interpolated into CREATE DATABASE.
        var database = "mig_" + Guid.NewGuid().ToString("N")[..12];
        await using (var admin = new NpgsqlConnection(PostgresConnection))
        {
            await admin.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE {database}", admin).ExecuteNonQueryAsync();
        }
        // Same server and credentials, pointed at the new database.
        var connection = new NpgsqlConnectionStringBuilder(PostgresConnection) { Database = database }.ConnectionString;

        // Scripts come from embedded resources under this namespace prefix, and the test expects
        // versions 1 and 2 in that order.
        var scripts = EmbeddedResourceScriptLoader.LoadFromAssembly(typeof(SharedLibraryTests).Assembly, "NortaLio.Tests.Migrations");
        Assert.Equal([1, 2], scripts.Select(s => s.Version));
        var runner = new SqlScriptMigrationRunner();

        var first = await runner.MigrateAsync(connection, scripts);
        Assert.True(first.IsSuccess, first.ErrorMessage);
        Assert.Equal(2, first.AppliedCount);
        // A second run against the same database must find both versions recorded and apply
        // nothing.
        var second = await runner.MigrateAsync(connection, scripts);
        Assert.True(second.IsAlreadyCurrent);

        await using (var db = new NpgsqlConnection(connection))
        {
            await db.OpenAsync();
            Assert.Equal(2L, await new NpgsqlCommand("SELECT count(*) FROM public.schema_migrations", db).ExecuteScalarAsync());
            // Checks the data the scripts left: the item with id 1 has price 0 as a decimal.
            Assert.Equal(0m, await new NpgsqlCommand("SELECT price FROM items WHERE id = 1", db).ExecuteScalarAsync());
        }

        // Version 3 alters a table that does not exist, so the runner must return a failed result
        // with a message instead of throwing.
        var failing = await runner.MigrateAsync(connection, [.. scripts, new MigrationScript(3, "broken", "ALTER TABLE missing_table ADD COLUMN x INT;")]);
        Assert.False(failing.IsSuccess);
        Assert.False(string.IsNullOrEmpty(failing.ErrorMessage));
    }

    [Fact]
    public void MarkdownParserSplitsTextAndPipeTable()
    {
        // Input is a text line, a header row, a separator row, one data row and a closing text
        // line.
        var parts = MarkdownParser.Parse("Bevezető szöveg\n| Számla | Összeg |\n|---|---|\n| 311 | 1 000 |\nZáró sor");

        Assert.Equal([MarkdownContentPartType.Text, MarkdownContentPartType.Table, MarkdownContentPartType.Text], parts.Select(p => p.Type));
        Assert.Equal("Bevezető szöveg", parts[0].TextContent);
        var table = parts[1].TableData!;
        Assert.Equal(["Számla", "Összeg"], table.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
        Assert.Single(table.Rows.Cast<System.Data.DataRow>());
        Assert.Equal("311", table.Rows[0][0]);
        // The cell keeps its inner space; only the padding next to the pipes is dropped.
        Assert.Equal("1 000", table.Rows[0][1]);
        Assert.Equal("Záró sor", parts[2].TextContent);
    }
}
