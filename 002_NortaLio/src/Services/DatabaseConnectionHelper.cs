using DuckDB.NET.Data;
using System;

namespace NortaLio.Services;

/// <summary>
/// Helper class for managing DuckDB connections with proper locking support.
/// Handles scenarios where DBeaver or other tools have locked the database.
/// </summary>
public static class DatabaseConnectionHelper
{
    /// <summary>
    /// Creates a DuckDB connection with READ_ONLY access mode.
    /// This allows read access even when other processes (like DBeaver) have the database open.
    /// </summary>
    /// <param name="connectionString">Base connection string</param>
    /// <returns>DuckDBConnection in READ_ONLY mode</returns>
    public static DuckDBConnection CreateReadOnlyConnection(string connectionString)
    {
        // Null, empty and whitespace-only strings are rejected before any parsing.
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));

        // Add READ_ONLY access mode parameter
        var readOnlyConnectionString = AddAccessModeParameter(connectionString, "READ_ONLY");
        
        // The connection is returned open, as every caller reads from it at once; the caller
        // owns disposing it.
        var connection = new DuckDBConnection(readOnlyConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Creates a DuckDB connection with READ_WRITE access mode.
    /// WARNING: This will fail if another process (like DBeaver) has the database locked.
    /// </summary>
    /// <param name="connectionString">Base connection string</param>
    /// <returns>DuckDBConnection in READ_WRITE mode</returns>
    public static DuckDBConnection CreateReadWriteConnection(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));

        // Add READ_WRITE access mode parameter
        var readWriteConnectionString = AddAccessModeParameter(connectionString, "READ_WRITE");
        
        // The connection is returned unopened; the caller owns opening and disposing it.
        return new DuckDBConnection(readWriteConnectionString);
    }

    /// <summary>
    /// Creates a READ_WRITE connection that is already open, for callers that write.
    /// </summary>
    public static DuckDBConnection CreateConnection(string connectionString)
    {
        var connection = CreateReadWriteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Adds or updates the access_mode parameter in the connection string.
    /// </summary>
    /// <param name="connectionString">Original connection string</param>
    /// <param name="accessMode">READ_ONLY or READ_WRITE</param>
    /// <returns>Modified connection string</returns>
    private static string AddAccessModeParameter(string connectionString, string accessMode)
    {
        // A bare file path (no key=value pair) is taken as the Data Source.
        if (!connectionString.Contains('='))
            connectionString = $"Data Source={connectionString}";
        // Remove existing access_mode parameter if present (case-insensitive)
        var cleanedConnectionString = RemoveAccessModeParameter(connectionString);
        
        // Add the new access_mode parameter
        return $"{cleanedConnectionString};access_mode={accessMode}";
    }

    /// <summary>
    /// Removes access_mode parameter from connection string (case-insensitive).
    /// </summary>
    private static string RemoveAccessModeParameter(string connectionString)
    {
        var parts = connectionString.Split(';');
        var filteredParts = new System.Collections.Generic.List<string>();
        
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                // A value that itself contains '=' splits into more than two pieces and lands in
                // the else branch, so it is kept unchanged; only a plain key=value pair is tested
                // against access_mode.
                var keyValue = trimmed.Split('=');
                if (keyValue.Length == 2)
                {
                    var key = keyValue[0].Trim();
                    // Dropping every existing access_mode here means the appended one is the only
                    // one left, whatever case the caller wrote it in.
                    if (!key.Equals("access_mode", StringComparison.OrdinalIgnoreCase))
                    {
                        filteredParts.Add(trimmed);
                    }
                }
                else
                {
                    filteredParts.Add(trimmed);
                }
            }
        }
        
        // Parts are rejoined trimmed and without empty segments, so "Data Source=x.db;" becomes
        // "Data Source=x.db" before the caller appends the new access_mode.
        return string.Join(";", filteredParts);
    }

    /// <summary>
    /// Checks if an exception is a database lock error.
    /// </summary>
    /// <param name="ex">Exception to check</param>
    /// <returns>True if it's a lock error</returns>
    public static bool IsLockException(Exception ex)
    {
        // The test matches on the message text, so it only recognises lock errors whose wording
        // contains this exact phrase.
        return ex is DuckDBException && ex.Message.Contains("Could not set lock on file");
    }

    /// <summary>
    /// Gets user-friendly error message for database lock errors.
    /// </summary>
    /// <param name="ex">Exception</param>
    /// <returns>User-friendly message</returns>
    public static string GetLockErrorMessage(Exception ex)
    {
        if (IsLockException(ex))
        {
            return "Az adatbázis jelenleg zárolva van egy másik programból (pl. DBeaver).\n\n" +
                   "Kérem zárja be vagy disconnect-elje a másik programot, majd próbálja újra.";
        }
        
        // Non-lock errors pass their raw message through, so callers can use this for any
        // exception.
        return ex.Message;
    }
}
