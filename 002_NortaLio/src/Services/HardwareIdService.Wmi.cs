/*
 * Provides HardwareIdService's WMI queries and its server operating system check by forwarding
 * each call unchanged to the shared library's HardwareIdService.
 */
using SharedHardwareId = EvraTia.Shared.Library.Services.HardwareIdService;

namespace NortaLio.Services
{
    public partial class HardwareIdService
    {
        private static string GetWmiValue(string query, string propertyName, string fallbackValue, params string[] invalidValues)
            => SharedHardwareId.GetWmiValue(query, propertyName, fallbackValue, invalidValues);

        private static bool IsServerOperatingSystem() => SharedHardwareId.IsServerOperatingSystem();
    }
}
