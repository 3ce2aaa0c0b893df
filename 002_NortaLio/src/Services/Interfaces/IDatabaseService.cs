/*
 * Contract for opening writable or read-only connections to company database files, finding such
 * files in a folder and maintaining their stored info. Create and update report success as a bool,
 * with the reason in errorMessage.
 */
using System.Data.Common;
using NortaLio.Models;

namespace NortaLio.Services.Interfaces;

/// <summary>
/// Access to the companies' database files.
/// </summary>
public interface IDatabaseService
{
    DbConnection OpenConnection(string connectionString);
    DbConnection OpenReadOnlyConnection(string connectionString);
    Task<List<DatabaseFileInfo>> GetAvailableDatabasesAsync(string directory);
    bool CreateDatabase(string filePath, DbInfo dbInfo, out string errorMessage);
    bool UpdateDatabaseInfo(string connectionString, DbInfo dbInfo, out string errorMessage);
    bool ClearAuditXmlData(DbConnection connection);
}
