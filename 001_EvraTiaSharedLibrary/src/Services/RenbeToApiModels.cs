/*
 * Data shapes of the RenbeTo API. Every answer arrives wrapped in RenbeToApiResponse<T>, with the
 * payload type chosen by the calling method of RenbeToApiService. That service reads and writes
 * these shapes with its snake_case options, so PromptTokens matches the key prompt_tokens. The
 * Cégjelző company and financial data stay as raw JsonElement, leaving it to the caller to
 * interpret them. RenbeToQuota is shared by the Cégjelző and OpenAI usage answers.
 */
using System.Text.Json;

namespace EvraTia.Shared.Library.Services;

/// <summary>
/// Common envelope of every RenbeTo server answer.
/// </summary>
public class RenbeToApiResponse<T>
{
    /// <summary>
    /// When false, the server refused the request and Message or Error carries its reason;
    /// RenbeToApiService returns such answers instead of throwing.
    /// </summary>
    public bool Success { get; set; }
    public string? Message { get; set; }
    public T? Data { get; set; }
    public RenbeToApiError? Error { get; set; }
}

public class RenbeToApiError
{
    public string? Type { get; set; }
    public string? Message { get; set; }
}

public class DeviceActivationClaimData
{
    public int? TenantId { get; set; }
    public int? SeatId { get; set; }
    public string? LicenseKey { get; set; }
    /// <summary>
    /// RenbeToApiService stores this token as its own only when Success is true and the token is
    /// non-empty.
    /// </summary>
    public string? DeviceToken { get; set; }
}

public class DeviceValidationData
{
    public bool Active { get; set; }
    public bool EntitlementOk { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseType { get; set; }
    /// <summary>
    /// Kept as the server's string; nothing here parses it as a date.
    /// </summary>
    public string? ValidUntil { get; set; }
    public string? DeviceName { get; set; }
}

public class RenbeToChatMessage
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Sets Role explicitly, so the message stays a user message even if the property default
    /// changes.
    /// </summary>
    public static RenbeToChatMessage User(string content) => new() { Role = "user", Content = content };
}

public class RenbeToChatData
{
    /// <summary>
    /// Under the snake_case policy this property maps to the key open_ai.
    /// </summary>
    public RenbeToChatReply? OpenAi { get; set; }
    public RenbeToChatUsage? Usage { get; set; }
}

public class RenbeToChatReply
{
    public string? Message { get; set; }
}

public class RenbeToChatUsage
{
    public string? Model { get; set; }
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}

public class RenbeToFileAttachment
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// System.Text.Json writes a byte array as a base64 string, which is how attachments travel in
    /// the JSON body.
    /// </summary>
    public byte[] Content { get; set; } = [];
    public string MediaType { get; set; } = "application/octet-stream";
}

public class RenbeToSupportItemCreateRequest
{
    public string Type { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string ClientVersion { get; set; } = string.Empty;
    public string OperatingSystem { get; set; } = string.Empty;
    public bool IsPublic { get; set; }
    public bool AllowPublicComments { get; set; }
    /// <summary>
    /// Declared as object, so it is serialized by its runtime type; an anonymous object gives its
    /// own properties.
    /// </summary>
    public object? Metadata { get; set; }
}

public class RenbeToSupportMessageCreateRequest
{
    public string? Message { get; set; }
    public object? Metadata { get; set; }
}

public class CegjelzoCacheInfo
{
    public bool Hit { get; set; }
    public string? ExpiresAt { get; set; }
}

public class RenbeToAiAnalysis
{
    public string? Analysis { get; set; }
    public string? Model { get; set; }
    public string? GeneratedAt { get; set; }
}

public class CegjelzoSearchData
{
    /// <summary>
    /// Not nullable, so a missing key leaves a default JsonElement whose ValueKind is Undefined;
    /// check that before reading it.
    /// </summary>
    public JsonElement CompanyData { get; set; }
    public JsonElement? FinancialsData { get; set; }
    public CegjelzoCacheInfo? Cache { get; set; }
    public RenbeToAiAnalysis? AiAnalysis { get; set; }
}

public class RenbeToQuota
{
    /// <summary>
    /// Nullable, so callers test it with == true; a missing flag counts as having a subscription.
    /// </summary>
    public bool? NoSubscription { get; set; }
    public long? Total { get; set; }
    public long? Used { get; set; }
    public long? Remaining { get; set; }
    public List<RenbeToQuotaAllocation>? Allocations { get; set; }
}

public class RenbeToQuotaAllocation
{
    public string ServiceName { get; set; } = string.Empty;
    public string BillingCycle { get; set; } = string.Empty;
    public string? OrderNumber { get; set; }
    public long? Total { get; set; }
    public long? Used { get; set; }
    public long? Remaining { get; set; }
    public string? NextResetAt { get; set; }
    public string? ExpiresAt { get; set; }
}

public class CegjelzoUsageData
{
    public RenbeToQuota? Quota { get; set; }
    public CegjelzoActivity? Activity { get; set; }
}

public class CegjelzoActivity
{
    public long TotalRequests { get; set; }
    public long CacheHitRequests { get; set; }
    public long ApiRequests { get; set; }
}

public class OpenAiUsageData
{
    public RenbeToQuota? Quota { get; set; }
    public OpenAiActivity? Activity { get; set; }
}

public class OpenAiActivity
{
    public long TotalRequests { get; set; }
    public long TotalTokens { get; set; }
    public List<OpenAiModelUsage>? ByModel { get; set; }
}

public class OpenAiModelUsage
{
    public string? Model { get; set; }
}

public class RenbeToDownloadedFile
{
    public string? FileName { get; set; }
    public byte[] Content { get; set; } = [];
}
