/*
 * Derives a machine identifier from the CPU ID, the baseboard serial and the Windows MachineGuid,
 * and adds the upper-cased user name on server editions. It hashes that text with SHA-256 into 64
 * lowercase hex characters. Each call collects a fresh snapshot through WMI and the registry, then
 * looks for a cached ID under HKEY_CURRENT_USER. If the stored snapshot is compatible with the
 * current one, the cached ID is reused; otherwise a new hash is computed and written back together
 * with its snapshot. Values that cannot be read fall back to fixed UNKNOWN markers, which the
 * compatibility check treats as wildcards on the current side.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Linq;

namespace EvraTia.Shared.Library.Services;

public static class HardwareIdService
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER that holds the cached ID and the snapshot it was computed
    /// from; callers can override it per call.
    /// </summary>
    private const string DefaultCacheKeyPath = @"Software\EvraTiaSharedLibrary\Licensing";
    /// <summary>
    /// Fallback markers for unreadable values. They are hashed like real values and are also
    /// recognised by MatchesKnownValue.
    /// </summary>
    private const string UnknownCpu = "UNKNOWN_CPU";
    private const string UnknownMotherboard = "UNKNOWN_MOTHERBOARD";
    private const string UnknownMachineGuid = "UNKNOWN_MACHINE_GUID";
    private const string UnknownUser = "UNKNOWN_USER";

    public static string GenerateHardwareId()
    {
        return GenerateHardwareId(DefaultCacheKeyPath);
    }

    /// <summary>
    /// A blank cacheKeyPath throws ArgumentException before the try, so it is not wrapped. Other
    /// failures surface as InvalidOperationException, while registry cache errors are absorbed by
    /// the helpers.
    /// </summary>
    public static string GenerateHardwareId(string cacheKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKeyPath);

        try
        {
            var snapshot = CollectHardwareSnapshot();

            // A cache hit returns the stored ID even if hashing this snapshot would give a
            // different one. This keeps the ID stable when a value becomes unreadable later.
            if (TryGetCachedHardwareId(snapshot, cacheKeyPath, out var cachedHardwareId))
                return cachedHardwareId;

            var uniqueSource = BuildHardwareIdSource(snapshot);
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(uniqueSource));
            // BitConverter produces pairs joined by dashes; removing the dashes and lower-casing
            // gives 64 hex characters for the 32 hash bytes.
            var hardwareId = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();

            SaveCachedHardwareId(snapshot, hardwareId, cacheKeyPath);

            return hardwareId;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Nem sikerült a hardver azonosító generálása.", ex);
        }
    }

    public static string GetDeviceName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch
        {
            return "Unknown Device";
        }
    }

    private static HardwareSnapshot CollectHardwareSnapshot()
    {
        // The server check decides whether the user name is read at all. On workstations the name
        // stays empty and is left out of the hash source.
        var isServerOperatingSystem = IsServerOperatingSystem();

        return new HardwareSnapshot(
            CpuId: GetCpuId(),
            MotherboardSerial: GetMotherboardSerial(),
            WindowsMachineGuid: GetWindowsMachineGuid(),
            IsServerOperatingSystem: isServerOperatingSystem,
            UserName: isServerOperatingSystem ? GetCurrentUserName() : string.Empty);
    }

    /// <summary>
    /// Example: CPU X, board Y and GUID Z on a workstation give "X|Y|Z". On a server with user name
    /// USER the source becomes "X|Y|Z|USER".
    /// </summary>
    private static string BuildHardwareIdSource(HardwareSnapshot snapshot)
    {
        var sourceBuilder = new StringBuilder();
        sourceBuilder.Append(snapshot.CpuId);
        sourceBuilder.Append('|');
        sourceBuilder.Append(snapshot.MotherboardSerial);
        sourceBuilder.Append('|');
        sourceBuilder.Append(snapshot.WindowsMachineGuid);

        if (snapshot.IsServerOperatingSystem)
        {
            sourceBuilder.Append('|');
            sourceBuilder.Append(snapshot.UserName);
        }

        return sourceBuilder.ToString();
    }

    private static bool TryGetCachedHardwareId(
        HardwareSnapshot currentSnapshot,
        string cacheKeyPath,
        out string hardwareId)
    {
        hardwareId = string.Empty;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(cacheKeyPath);
            // A missing key or a blank stored ID counts as no cache. Missing snapshot fields
            // default to the UNKNOWN markers, so they behave like unreadable values.
            var cachedHardwareId = key?.GetValue("hardwareId")?.ToString();

            if (string.IsNullOrWhiteSpace(cachedHardwareId))
                return false;

            var cachedSnapshot = new HardwareSnapshot(
                CpuId: key?.GetValue("CpuId")?.ToString() ?? UnknownCpu,
                MotherboardSerial: key?.GetValue("MotherboardSerial")?.ToString() ?? UnknownMotherboard,
                WindowsMachineGuid: key?.GetValue("WindowsMachineGuid")?.ToString() ?? UnknownMachineGuid,
                IsServerOperatingSystem: bool.TryParse(key?.GetValue("IsServerOperatingSystem")?.ToString(), out var isServer) && isServer,
                UserName: key?.GetValue("UserName")?.ToString() ?? string.Empty);

            if (!IsCompatibleSnapshot(currentSnapshot, cachedSnapshot))
                return false;

            hardwareId = cachedHardwareId;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void SaveCachedHardwareId(HardwareSnapshot snapshot, string hardwareId, string cacheKeyPath)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(cacheKeyPath);
            key?.SetValue("hardwareId", hardwareId);
            key?.SetValue("CpuId", snapshot.CpuId);
            key?.SetValue("MotherboardSerial", snapshot.MotherboardSerial);
            key?.SetValue("WindowsMachineGuid", snapshot.WindowsMachineGuid);
            // The bool is stored in its string form, which TryGetCachedHardwareId reads back with
            // bool.TryParse; anything unparsable reads as false.
            key?.SetValue("IsServerOperatingSystem", snapshot.IsServerOperatingSystem);
            key?.SetValue("UserName", snapshot.UserName);
        }
        catch
        {
            // A cache hiba ne törje meg a licenc használatát.
        }
    }

    /// <summary>
    /// The server flag must be equal. Each hardware field must match unless it is unreadable now,
    /// and the user name is compared only on server systems.
    /// </summary>
    private static bool IsCompatibleSnapshot(HardwareSnapshot currentSnapshot, HardwareSnapshot cachedSnapshot)
    {
        return currentSnapshot.IsServerOperatingSystem == cachedSnapshot.IsServerOperatingSystem &&
               MatchesKnownValue(currentSnapshot.CpuId, cachedSnapshot.CpuId, UnknownCpu) &&
               MatchesKnownValue(currentSnapshot.MotherboardSerial, cachedSnapshot.MotherboardSerial, UnknownMotherboard) &&
               MatchesKnownValue(currentSnapshot.WindowsMachineGuid, cachedSnapshot.WindowsMachineGuid, UnknownMachineGuid) &&
               (!currentSnapshot.IsServerOperatingSystem || MatchesKnownValue(currentSnapshot.UserName, cachedSnapshot.UserName, UnknownUser));
    }

    /// <summary>
    /// The check is asymmetric. For example, a current UNKNOWN_CPU against a cached "ABC" returns
    /// true, but a current "ABC" against a cached UNKNOWN_CPU returns false, which forces a fresh
    /// hash. Known values are compared ignoring case.
    /// </summary>
    private static bool MatchesKnownValue(string currentValue, string cachedValue, string unknownValue)
    {
        if (string.Equals(currentValue, unknownValue, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(currentValue))
            return true;

        if (string.Equals(cachedValue, unknownValue, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(cachedValue))
            return false;

        return string.Equals(currentValue, cachedValue, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetCpuId()
    {
        // A reported ProcessorId of "None" is rejected like a blank value, so the query is retried
        // or falls back to UnknownCpu.
        return GetWmiValue(
            query: "SELECT ProcessorId FROM Win32_Processor",
            propertyName: "ProcessorId",
            fallbackValue: UnknownCpu,
            invalidValues: [ "None" ]);
    }

    private static string GetMotherboardSerial()
    {
        return GetWmiValue(
            query: "SELECT SerialNumber FROM Win32_BaseBoard",
            propertyName: "SerialNumber",
            fallbackValue: UnknownMotherboard,
            invalidValues: [ "None" ]);
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            // Up to three reads with no delay: a blank value retries, while an exception ends the
            // attempts and yields the marker.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var machineGuid = key?.GetValue("MachineGuid")?.ToString()?.Trim();

                if (!string.IsNullOrWhiteSpace(machineGuid))
                    return machineGuid;
            }
        }
        catch
        {
        }

        return UnknownMachineGuid;
    }

    /// <summary>
    /// Uses the first WMI instance that has ProductType and treats 2 or 3 as server. If WMI throws,
    /// it searches the OS version string for "Server". With no usable instance it returns false.
    /// </summary>
    public static bool IsServerOperatingSystem()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem");

            foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
            {
                var productType = item["ProductType"];

                if (productType is null)
                    continue;

                // 1 = Workstation, 2 = Domain Controller, 3 = Server.
                var value = Convert.ToInt32(productType);
                return value is 2 or 3;
            }
        }
        catch
        {
            return Environment.OSVersion.VersionString.Contains("Server", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static string GetCurrentUserName()
    {
        try
        {
            // Upper-casing keeps the hashed text the same however Windows reports the casing of
            // the name.
            return Environment.UserName.ToUpperInvariant();
        }
        catch
        {
            return UnknownUser;
        }
    }

    public static string GetWmiValue(
        string query,
        string propertyName,
        string fallbackValue,
        params string[] invalidValues)
    {
        try
        {
            // Up to three full queries, where the first instance with a non-blank value outside
            // invalidValues wins; invalidValues are matched ignoring case. An exception stops all
            // remaining attempts.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                using var searcher = new ManagementObjectSearcher(query);

                foreach (ManagementObject item in searcher.Get().Cast<ManagementObject>())
                {
                    var value = item[propertyName]?.ToString()?.Trim();

                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    if (invalidValues.Any(invalidValue => string.Equals(value, invalidValue, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    return value;
                }
            }
        }
        catch
        {
            // Hálózati readonly gépeknél nem töltődik be a WMI adatgyűjtő,
            // ezért az alkalmazás fallback értékkel továbbdolgozik.
        }

        return fallbackValue;
    }

    /// <summary>
    /// Holds the values that are hashed and compared with the cache; the same fields are written to
    /// the registry next to the ID.
    /// </summary>
    private sealed record HardwareSnapshot(
        string CpuId,
        string MotherboardSerial,
        string WindowsMachineGuid,
        bool IsServerOperatingSystem,
        string UserName);
}
