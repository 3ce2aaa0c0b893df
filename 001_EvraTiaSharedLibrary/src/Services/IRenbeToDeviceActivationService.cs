/*
 * Declares two async calls returning wrapped responses: claiming an activation from a code,
 * hardware ID and optional device name, and validating a hardware ID with a device token.
 */
namespace EvraTia.Shared.Library.Services;

public interface IRenbeToDeviceActivationService
{
    Task<RenbeToApiResponse<DeviceActivationClaimData>> ClaimDeviceActivationAsync(
        string activationCode,
        string hardwareId,
        string? deviceName = null,
        CancellationToken cancellationToken = default);

    Task<RenbeToApiResponse<DeviceValidationData>> ValidateDeviceAsync(
        string hardwareId,
        string deviceToken,
        CancellationToken cancellationToken = default);
}
