/*
 * Drives device activation and license-status display, keeping a settings file and the bound
 * properties in step with the server. The constructor seeds LicenseKey from stored settings.
 * ActivateAsync claims the entered code with this machine's hardware id and name, then validates
 * the device; only an active, entitled result persists token, tenant, seat and license details and
 * grants global access. RefreshStatusAsync loads the stored device token into the API service and
 * revalidates, then updates or revokes access. Both paths pass good validation data to
 * ApplyValidationData, which fills the displayed fields.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.ViewModels;

public partial class DeviceActivationViewModel : ObservableObject
{
    /// <summary>
    /// Holds the device token between calls: RefreshStatusAsync loads it in, and ActivateAsync
    /// reads it back after a successful claim.
    /// </summary>
    private readonly RenbeToApiService _apiService;

    [ObservableProperty] private string _activationCode = string.Empty;
    [ObservableProperty] private string _licenseKey = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _activationSucceeded;
    [ObservableProperty] private bool _hasLicense;
    [ObservableProperty] private string _licenseType = string.Empty;
    [ObservableProperty] private string _validUntil = string.Empty;
    [ObservableProperty] private bool _isDeviceActivated;
    [ObservableProperty] private string _statusBadge = string.Empty;

    /// <summary>
    /// Computed once per instance, so the claim and every validation send the same id.
    /// </summary>
    public string HardwareId { get; } = EvraTia.Shared.Library.Services.HardwareIdService.GenerateHardwareId();

    public DeviceActivationViewModel(RenbeToApiService apiService)
    {
        _apiService = apiService;

        var settings = SettingsFileService.LoadSettings();
        // The server-assigned key wins over the plain key; if both are null or empty, LicenseKey
        // stays empty.
        var storedKey = settings.RenbeToAssignedLicenseKey ?? settings.LicenseKey;
        if (!string.IsNullOrEmpty(storedKey))
            LicenseKey = storedKey;
    }

    public async Task ActivateAsync()
    {
        HasError = false;
        ErrorMessage = string.Empty;

        // A blank or whitespace-only code is rejected before any network call, so IsLoading never
        // turns on.
        if (string.IsNullOrWhiteSpace(ActivationCode))
        {
            HasError = true;
            ErrorMessage = "Kérjük, adja meg az aktiváló kódot.";
            return;
        }

        IsLoading = true;
        try
        {
            // The code is trimmed and upper-cased, so " ab12-cd " is sent as "AB12-CD".
            var claimResponse = await _apiService.ClaimDeviceActivationAsync(
                ActivationCode.Trim().ToUpperInvariant(),
                HardwareId,
                Environment.MachineName);

            // A null response is reported as a connection failure rather than a rejected code.
            if (claimResponse is null)
            {
                HasError = true;
                ErrorMessage = "Nem sikerült kapcsolódni a szerverhez.";
                return;
            }

            if (!claimResponse.Success)
            {
                HasError = true;
                ErrorMessage = claimResponse.Message
                               ?? "Aktiválás sikertelen. Ellenőrizze a kulcsot, vagy vegye fel a kapcsolatot az ügyfélszolgálattal.";
                return;
            }

            // A successful claim alone is not enough; the device must also validate as active and
            // entitled.
            var validateResponse = await _apiService.ValidateDeviceAsync(HardwareId);
            var validation = validateResponse?.Data;

            // A null validation fails this pattern and falls to the error branch, so nothing is
            // saved.
            if (validation is { Active: true, EntitlementOk: true })
            {
                // Settings are reloaded here rather than reusing the constructor's copy, so the
                // save merges into the current file contents.
                var settings = SettingsFileService.LoadSettings();
                settings.RenbeToDeviceToken = _apiService.GetDeviceToken();
                settings.RenbeToTenantId = claimResponse.Data?.TenantId;
                settings.RenbeToSeatId = claimResponse.Data?.SeatId;
                settings.RenbeToAssignedLicenseKey =
                    validation.LicenseKey ?? claimResponse.Data?.LicenseKey;
                settings.RenbeToLicenseType = validation.LicenseType;
                settings.RenbeToValidUntil = validation.ValidUntil;
                settings.RenbeToDeviceName = validation.DeviceName ?? Environment.MachineName;
                settings.LastSuccessfulServerCheckUtc = DateTime.UtcNow;
                SettingsFileService.SaveSettings(settings);

                // Access is granted only after the settings have been saved.
                AppSettings.Instance.HasValidAccess = true;
                ActivationSucceeded = true;
                ApplyValidationData(validation);
            }
            else
            {
                HasError = true;
                ErrorMessage = validateResponse?.Message ?? "Az eszköz jogosultsága nem érvényes.";
            }
        }
        catch (HttpRequestException)
        {
            HasError = true;
            ErrorMessage = "Nem sikerült kapcsolódni a szerverhez. Kérjük, ellenőrizze az internetkapcsolatát.";
        }
        catch (InvalidOperationException ex)
        {
            HasError = true;
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on the early returns inside the try as well, so the loading indicator always
            // clears.
            IsLoading = false;
        }
    }

    public async Task RefreshStatusAsync()
    {
        var settings = SettingsFileService.LoadSettings();

        // Without a stored token there is no server call and HasValidAccess is left unchanged.
        if (string.IsNullOrEmpty(settings.RenbeToDeviceToken))
        {
            HasLicense = false;
            LicenseKey = settings.RenbeToAssignedLicenseKey ?? settings.LicenseKey ?? string.Empty;
            StatusBadge = "Nincs aktivált eszköz";
            return;
        }

        // Must precede ValidateDeviceAsync so the request uses the stored token.
        _apiService.LoadDeviceToken(settings.RenbeToDeviceToken);
        LicenseKey = settings.RenbeToAssignedLicenseKey ?? settings.LicenseKey ?? string.Empty;

        IsLoading = true;
        HasError = false;
        try
        {
            var response = await _apiService.ValidateDeviceAsync(HardwareId);
            var data = response?.Data;

            if (data is { Active: true, EntitlementOk: true })
            {
                HasLicense = true;
                // If the server omits a key, the previously stored one is kept.
                settings.RenbeToAssignedLicenseKey = data.LicenseKey ?? settings.RenbeToAssignedLicenseKey ?? settings.LicenseKey;
                settings.RenbeToLicenseType = data.LicenseType;
                settings.RenbeToValidUntil = data.ValidUntil;
                settings.RenbeToDeviceName = data.DeviceName ?? settings.RenbeToDeviceName;
                settings.LastSuccessfulServerCheckUtc = DateTime.UtcNow;
                SettingsFileService.SaveSettings(settings);
                ApplyValidationData(data);
            }
            else
            {
                // An inactive or unentitled result revokes global access.
                HasLicense = false;
                StatusBadge = "❌ Érvénytelen";
                AppSettings.Instance.HasValidAccess = false;
            }
        }
        catch
        {
            StatusBadge = "⚠️ Nem sikerült ellenőrizni";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyValidationData(DeviceValidationData data)
    {
        LicenseKey = data.LicenseKey ?? LicenseKey;
        // Known type codes get display text; any other value is shown as is, and null becomes
        // empty.
        LicenseType = data.LicenseType switch
        {
            "trial" => "Trial (próbaidőszak)",
            "subscription" => "Előfizetés",
            _ => data.LicenseType ?? string.Empty
        };
        ValidUntil = data.ValidUntil ?? string.Empty;
        IsDeviceActivated = data.Active;
        // Both callers reach this method only when Active and EntitlementOk are true, so from them
        // the badge is always the valid one and HasLicense is always true.
        StatusBadge = data.Active && data.EntitlementOk ? "✅ Érvényes" : "❌ Érvénytelen / lejárt";
        HasLicense = data.Active && data.EntitlementOk;
    }
}
