/*
 * Derives a stable machine identifier for licensing on Windows by collecting CPU, motherboard and
 * Windows machine GUID values, plus the upper-cased user name on server editions, and hashing them
 * with SHA-256. The collected snapshot is first compared with the one cached under the current
 * user's registry hive, and a compatible cache entry returns its stored ID unchanged. Otherwise
 * the new ID is computed, and the ID and snapshot are written back together. Cache read and write
 * failures are swallowed, while any other failure surfaces as one wrapped exception.
 */
using System;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NortaLio.Services
{
    public partial class HardwareIdService
    {
        /// <summary>
        /// Raw inputs to the ID, kept so the cached copy can be compared field by field with a
        /// fresh reading.
        /// </summary>
        private sealed record HardwareSnapshot(
            string CpuId,
            string MotherboardSerial,
            string WindowsMachineGuid,
            bool IsServerOperatingSystem,
            string UserName);

        /// <summary>
        /// Per-user cache location; the ID and every snapshot field are stored as named values
        /// under this key.
        /// </summary>
        private const string HardwareIdCacheKeyPath = @"Software\NortaLio\Licensing";
        /// <summary>
        /// Sentinels for values that could not be read; MatchesKnownValue treats them as wildcards
        /// on the current side.
        /// </summary>
        private const string UnknownCpu = "UNKNOWN_CPU";
        private const string UnknownMotherboard = "UNKNOWN_MOTHERBOARD";
        private const string UnknownMachineGuid = "UNKNOWN_MACHINE_GUID";
        private const string UnknownUser = "UNKNOWN_USER";

        [SupportedOSPlatform("windows")]
        public static string GenerateHardwareId()
        {
            try
            {
                var snapshot = CollectHardwareSnapshot();

                // A cache hit returns the stored ID, which may come from different raw values when
                // some current field is unreadable.
                if (TryGetCachedHardwareId(snapshot, out var cachedHardwareId))
                {
                    return cachedHardwareId;
                }

                var source = BuildHardwareIdSource(snapshot);

                using var sha256 = SHA256.Create();
                // The pipe-joined source is UTF-8 encoded and hashed; BitConverter output with
                // dashes removed gives 64 lowercase hex characters.
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(source.ToString()));
                var hardwareId = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                // Saving after hashing keeps the stored snapshot paired with the exact ID derived
                // from it.
                SaveCachedHardwareId(snapshot, hardwareId);

                return hardwareId;
            }
            catch (Exception ex)
            {
                // Any collection or hashing failure reaches callers as this single exception type,
                // with the cause kept as the inner exception.
                throw new InvalidOperationException("Nem sikerült a hardver azonosító generálása.", ex);
            }
        }

        [SupportedOSPlatform("windows")]
        private static HardwareSnapshot CollectHardwareSnapshot()
        {
            // The OS edition decides whether the user name is part of the identity; on non-server
            // systems it stays empty.
            var isServerOperatingSystem = IsServerOperatingSystem();

            return new HardwareSnapshot(
                GetCpuId(),
                GetMotherboardSerial(),
                GetWindowsMachineGuid(),
                isServerOperatingSystem,
                isServerOperatingSystem ? GetCurrentUserName() : string.Empty);
        }

        /// <summary>
        /// Example: CPU "A", board "B", GUID "C" gives "A|B|C", and a server with user "BOB" gives
        /// "A|B|C|BOB".
        /// </summary>
        private static string BuildHardwareIdSource(HardwareSnapshot snapshot)
        {
            var sourceBuilder = new StringBuilder();
            sourceBuilder.Append(snapshot.CpuId);
            sourceBuilder.Append("|");
            sourceBuilder.Append(snapshot.MotherboardSerial);
            sourceBuilder.Append("|");
            sourceBuilder.Append(snapshot.WindowsMachineGuid);

            if (snapshot.IsServerOperatingSystem)
            {
                sourceBuilder.Append("|");
                sourceBuilder.Append(snapshot.UserName);
            }

            return sourceBuilder.ToString();
        }

        [SupportedOSPlatform("windows")]
        private static bool TryGetCachedHardwareId(HardwareSnapshot currentSnapshot, out string hardwareId)
        {
            hardwareId = string.Empty;

            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(HardwareIdCacheKeyPath);
                var cachedHardwareId = key?.GetValue("hardwareId")?.ToString();

                if (string.IsNullOrWhiteSpace(cachedHardwareId))
                {
                    return false;
                }

                // A missing value becomes its sentinel, so it fails comparison against any
                // readable current value; a missing or unparsable server flag reads as false.
                var cachedSnapshot = new HardwareSnapshot(
                    key?.GetValue("CpuId")?.ToString() ?? UnknownCpu,
                    key?.GetValue("MotherboardSerial")?.ToString() ?? UnknownMotherboard,
                    key?.GetValue("WindowsMachineGuid")?.ToString() ?? UnknownMachineGuid,
                    bool.TryParse(key?.GetValue("IsServerOperatingSystem")?.ToString(), out var isServer) && isServer,
                    key?.GetValue("UserName")?.ToString() ?? string.Empty);

                if (!IsCompatibleSnapshot(currentSnapshot, cachedSnapshot))
                {
                    return false;
                }

                hardwareId = cachedHardwareId;
                return true;
            }
            catch
            {
                return false;
            }
        }

        [SupportedOSPlatform("windows")]
        private static void SaveCachedHardwareId(HardwareSnapshot snapshot, string hardwareId)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(HardwareIdCacheKeyPath);
                key.SetValue("hardwareId", hardwareId);
                key.SetValue("CpuId", snapshot.CpuId);
                key.SetValue("MotherboardSerial", snapshot.MotherboardSerial);
                key.SetValue("WindowsMachineGuid", snapshot.WindowsMachineGuid);
                // The bool is written as text, which bool.TryParse reads back when the cache is
                // loaded.
                key.SetValue("IsServerOperatingSystem", snapshot.IsServerOperatingSystem);
                key.SetValue("UserName", snapshot.UserName);
            }
            catch
            {
                // Cache mentési hiba esetén is visszaadjuk a kiszámolt hardver azonosítót.
            }
        }

        private static bool IsCompatibleSnapshot(HardwareSnapshot currentSnapshot, HardwareSnapshot cachedSnapshot)
        {
            // Switching between server and non-server editions always invalidates the cache, since
            // the hash input changes shape.
            if (currentSnapshot.IsServerOperatingSystem != cachedSnapshot.IsServerOperatingSystem)
            {
                return false;
            }

            if (!MatchesKnownValue(currentSnapshot.CpuId, cachedSnapshot.CpuId, UnknownCpu))
            {
                return false;
            }

            if (!MatchesKnownValue(currentSnapshot.MotherboardSerial, cachedSnapshot.MotherboardSerial, UnknownMotherboard))
            {
                return false;
            }

            if (!MatchesKnownValue(currentSnapshot.WindowsMachineGuid, cachedSnapshot.WindowsMachineGuid, UnknownMachineGuid))
            {
                return false;
            }

            // The user name is compared only on server editions, matching when it enters the hash
            // source.
            if (currentSnapshot.IsServerOperatingSystem && !MatchesKnownValue(currentSnapshot.UserName, cachedSnapshot.UserName, UnknownUser))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Examples: current "UNKNOWN_CPU" with any cached value gives true; current "abc" with
        /// cached "" gives false; "abc" with "ABC" gives true because the final comparison ignores
        /// case.
        /// </summary>
        private static bool MatchesKnownValue(string currentValue, string cachedValue, string unknownValue)
        {
            if (string.Equals(currentValue, unknownValue, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(currentValue))
            {
                return true;
            }

            if (string.Equals(cachedValue, unknownValue, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(cachedValue))
            {
                return false;
            }

            return string.Equals(currentValue, cachedValue, StringComparison.OrdinalIgnoreCase);
        }

        [SupportedOSPlatform("windows")]
        private static string GetCpuId()
        {
            return GetWmiValue(
                "SELECT ProcessorId FROM Win32_Processor",
                "ProcessorId",
                UnknownCpu,
                "None");
        }

        [SupportedOSPlatform("windows")]
        private static string GetMotherboardSerial()
        {
            return GetWmiValue(
                "SELECT SerialNumber FROM Win32_BaseBoard",
                "SerialNumber",
                UnknownMotherboard,
                "None");
        }

        [SupportedOSPlatform("windows")]
        private static string GetWindowsMachineGuid()
        {
            try
            {
                // Up to three reads are tried before falling back; an exception on any attempt
                // skips the remaining ones and goes straight to the sentinel.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    var value = key?.GetValue("MachineGuid")?.ToString()?.Trim();

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }

            return UnknownMachineGuid;
        }

        /// <summary>
        /// Returns only a display name for the device; it is never part of the hashed identifier.
        /// </summary>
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

        private static string GetCurrentUserName()
        {
            try
            {
                // Upper-casing makes the hash source and cache comparison independent of how the
                // user name is cased.
                return Environment.UserName.ToUpperInvariant();
            }
            catch
            {
                return UnknownUser;
            }
        }
    }
}
