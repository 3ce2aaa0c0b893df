/*
 * Client for the RenbeTo HTTP API. A device token, loaded or obtained by a claim, is held in one
 * field and sent as a Bearer header. Every JSON call goes through SendAsync and then ReadAsync,
 * which turns the body into RenbeToApiResponse<T>. The attachment download has its own path
 * because its body is binary. Methods that need the token call RequireToken while they build the
 * call, so a missing token throws before any request goes out.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace EvraTia.Shared.Library.Services;

/// <summary>
/// Client of the RenbeTo server (device activation, AI chat relay, Cégjelző, usage counters,
/// support tickets), JSON in snake_case over HTTP. Every call but the claim carries the device
/// token; without one it throws InvalidOperationException. An unreachable server surfaces as
/// HttpRequestException, a refusal as Success=false with the server's message.
/// </summary>
public class RenbeToApiService : IRenbeToDeviceActivationService
{
    /// <summary>
    /// Web defaults read names case-insensitively, and the snake_case policy renames anonymous body
    /// members too, so hardwareId goes out as hardware_id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;
    /// <summary>
    /// Held only in memory; set by LoadDeviceToken or by a successful claim, and read by
    /// RequireToken.
    /// </summary>
    private string? _deviceToken;

    public RenbeToApiService(string baseAddress)
    {
        // The trailing slash makes relative paths append to the base. Without it, a base ending in
        // /v1 would lose its v1 segment when "api/..." is resolved against it.
        _http = new HttpClient { BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/") };
    }

    public void LoadDeviceToken(string deviceToken) => _deviceToken = deviceToken;

    public string? GetDeviceToken() => _deviceToken;

    /// <summary>
    /// Only a successful claim that carries a token replaces the held device token.
    /// </summary>
    public async Task<RenbeToApiResponse<DeviceActivationClaimData>> ClaimDeviceActivationAsync(
        string activationCode, string hardwareId, string? deviceName = null, CancellationToken cancellationToken = default)
    {
        // Sent with a null token, so no Authorization header is added; the claim is how a token is
        // first obtained.
        var response = await SendAsync<DeviceActivationClaimData>(HttpMethod.Post, "api/device/claim",
            new { activationCode, hardwareId, deviceName }, null, cancellationToken);
        if (response.Success && !string.IsNullOrEmpty(response.Data?.DeviceToken))
            _deviceToken = response.Data.DeviceToken;
        return response;
    }

    /// <summary>
    /// Not async, so with no token held the InvalidOperationException is thrown directly by this
    /// call, not through the returned Task; the same holds for every expression-bodied method
    /// below.
    /// </summary>
    public Task<RenbeToApiResponse<DeviceValidationData>> ValidateDeviceAsync(string hardwareId) =>
        ValidateDeviceAsync(hardwareId, RequireToken());

    /// <summary>
    /// Takes the token as an argument, so a caller can validate a token that has not been loaded
    /// into the service.
    /// </summary>
    public Task<RenbeToApiResponse<DeviceValidationData>> ValidateDeviceAsync(
        string hardwareId, string deviceToken, CancellationToken cancellationToken = default) =>
        SendAsync<DeviceValidationData>(HttpMethod.Post, "api/device/validate", new { hardwareId }, deviceToken, cancellationToken);

    public Task<RenbeToApiResponse<RenbeToChatData>?> ChatAsync(
        IEnumerable<RenbeToChatMessage> messages, string systemPrompt, string? model = null, CancellationToken cancellationToken = default) =>
        ChatAsync(() => messages.ToList(), systemPrompt, cancellationToken, model);

    /// <summary>
    /// The factory runs at send time, after the token check; when it returns null nothing is sent
    /// and the result is null.
    /// </summary>
    public async Task<RenbeToApiResponse<RenbeToChatData>?> ChatAsync(
        Func<IReadOnlyList<RenbeToChatMessage>?> messageFactory, string systemPrompt, CancellationToken cancellationToken, string? model = null)
    {
        // Checked before the factory runs, so a missing token throws before any messages are
        // built.
        var token = RequireToken();
        var messages = messageFactory();
        if (messages is null)
            return null;
        // Web defaults do not skip nulls, so a null model is sent as "model": null.
        return await SendAsync<RenbeToChatData>(HttpMethod.Post, "api/ai/chat", new { systemPrompt, model, messages }, token, cancellationToken);
    }

    public Task<RenbeToApiResponse<OpenAiUsageData>> GetOpenAiUsageAsync(CancellationToken cancellationToken = default) =>
        SendAsync<OpenAiUsageData>(HttpMethod.Get, "api/ai/usage", null, RequireToken(), cancellationToken);

    public Task<RenbeToApiResponse<CegjelzoUsageData>> GetCegjelzoUsageAsync(CancellationToken cancellationToken = default) =>
        SendAsync<CegjelzoUsageData>(HttpMethod.Get, "api/cegjelzo/usage", null, RequireToken(), cancellationToken);

    public Task<RenbeToApiResponse<CegjelzoSearchData>> CegjelzoSearchAsync(string adoszam, bool? useCache = null,
        int? cacheTtlHours = null, int? cacheTtlMinutes = null, bool forceRefresh = false, CancellationToken cancellationToken = default) =>
        SendAsync<CegjelzoSearchData>(HttpMethod.Post, "api/cegjelzo/search",
            new { adoszam, useCache, cacheTtlHours, cacheTtlMinutes, forceRefresh }, RequireToken(), cancellationToken);

    public Task<RenbeToApiResponse<JsonElement>> GetSupportItemsAsync(string? type = null, string? status = null,
        string? search = null, CancellationToken cancellationToken = default)
    {
        // Only non-null filters are kept, and an empty string still counts. Example: type "bug",
        // status null, search "a b" gives "type=bug&search=a%20b". With no filters the path ends
        // in a bare "?".
        var query = string.Join("&", new[] { ("type", type), ("status", status), ("search", search) }
            .Where(p => p.Item2 != null).Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2!)));
        return SendAsync<JsonElement>(HttpMethod.Get, "api/support/items?" + query, null, RequireToken(), cancellationToken);
    }

    public Task<RenbeToApiResponse<JsonElement>> GetSupportItemAsync(int itemId, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Get, $"api/support/items/{itemId}", null, RequireToken(), cancellationToken);

    /// <summary>
    /// Attachments travel inside the JSON body, their content base64-encoded.
    /// </summary>
    public Task<RenbeToApiResponse<JsonElement>> CreateSupportItemAsync(RenbeToSupportItemCreateRequest request,
        IEnumerable<RenbeToFileAttachment> attachments, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/support/items", new { item = request, attachments = attachments.ToList() },
            RequireToken(), cancellationToken);

    /// <summary>
    /// Mirrors support item creation: the request goes under "message" and the attachment list is
    /// built once here.
    /// </summary>
    public Task<RenbeToApiResponse<JsonElement>> CreateSupportMessageAsync(int itemId, RenbeToSupportMessageCreateRequest request,
        IEnumerable<RenbeToFileAttachment> attachments, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"api/support/items/{itemId}/messages",
            new { message = request, attachments = attachments.ToList() }, RequireToken(), cancellationToken);

    /// <summary>
    /// A refused download throws HttpRequestException with the server's message.
    /// </summary>
    public async Task<RenbeToDownloadedFile> DownloadSupportAttachmentAsync(int attachmentId, CancellationToken cancellationToken = default)
    {
        // Bypasses SendAsync because the success body is the file itself, not a JSON envelope.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/support/attachments/{attachmentId}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", RequireToken());
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A JSON error body supplies the server's message. A non-JSON error body instead makes
            // ReadAsync throw the standard status-code exception.
            var error = await ReadAsync<JsonElement>(response, cancellationToken);
            throw new HttpRequestException(error.Message ?? "A csatolmány letöltése sikertelen.", null, response.StatusCode);
        }

        // Prefers the encoded filename* value, then the plain filename with its quotes trimmed;
        // null when the header is missing.
        var disposition = response.Content.Headers.ContentDisposition;
        return new RenbeToDownloadedFile
        {
            FileName = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"'),
            Content = await response.Content.ReadAsByteArrayAsync(cancellationToken)
        };
    }

    /// <summary>
    /// An empty token counts as missing, just like null.
    /// </summary>
    private string RequireToken() => _deviceToken is { Length: > 0 } token
        ? token
        : throw new InvalidOperationException("Az eszköz nincs aktiválva: a RenbeTo szolgáltatásokhoz érvényes eszközaktiválás szükséges.");

    private async Task<RenbeToApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object? body, string? token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        // GET calls pass a null body and so send no content.
        if (body != null)
            request.Content = JsonContent.Create(body, options: Json);
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A JSON answer is returned whatever its status, so refusals keep the server's message; any
    /// other failed answer throws HttpRequestException.
    /// </summary>
    private static async Task<RenbeToApiResponse<T>> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only the media type is compared, so "application/json; charset=utf-8" matches, but
        // "application/problem+json" falls through to the status check.
        if (response.Content.Headers.ContentType?.MediaType != "application/json")
            response.EnsureSuccessStatusCode();
        // A literal JSON null body ends in this exception. Malformed JSON throws JsonException
        // from the read.
        return await response.Content.ReadFromJsonAsync<RenbeToApiResponse<T>>(Json, cancellationToken)
               ?? throw new HttpRequestException("Üres válasz érkezett a RenbeTo szervertől.");
    }
}
