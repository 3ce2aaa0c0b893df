// Stand-in for the RenbeTo server (device activation, AI chat relay, Cégjelző, usage counters, support tickets), which can't be reached here.
using System.Collections.Specialized;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaLio.Stubs;

/// <summary>
/// Local HTTP stand-in, JSON in snake_case. Device activation is always refused and validation
/// always reports an inactive device. Chat replies are computed from the messages received;
/// Cégjelző answers come from a JSON file keyed by 8-digit tax number ({"12345678":
/// {"company_data": [...], "financials_data": [...]}}); support tickets are kept in memory.
/// Requests are served one at a time, so the state needs no locks.
/// </summary>
public sealed class RenbeToServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private const long OpenAiQuota = 1_000_000, CegjelzoQuota = 1_000;

    private readonly JsonObject _companies;
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, DateTimeOffset> _cacheExpiry = [];
    private readonly Dictionary<string, (long Requests, long Tokens)> _chatByModel = [];
    private readonly List<JsonObject> _items = [];
    private readonly List<(string Name, string MediaType, byte[] Content)> _files = [];
    private long _searches, _cacheHits;

    public RenbeToServer(string dataFile) => _companies = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();

    public string BaseAddress { get; private set; } = string.Empty;

    public void Start(int port = 0) => BaseAddress = Loopback.Serve(_listener, port, context =>
    {
        try { Handle(context); }
        catch (Exception ex) { try { Reply(context, 500, Fail(ex.Message, "server_error")); } catch { } }
    });

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var route = request.Url!.AbsolutePath.Trim('/').Split('/');
        if (request.HttpMethod == "GET" && route is ["api", "support", "attachments", var fileId]
            && int.TryParse(fileId, out var n) && n >= 1 && n <= _files.Count)
        {
            var (name, mediaType, content) = _files[n - 1];
            context.Response.ContentType = mediaType;
            context.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(name));
            context.Response.OutputStream.Write(content);
            context.Response.Close();
            return;
        }

        var body = request.HasEntityBody ? JsonNode.Parse(request.InputStream) : null;
        var (status, answer) = (request.HttpMethod, route) switch
        {
            ("POST", ["api", "device", "claim"]) => (403, Fail("Az aktiváló kód nem érvényes ehhez az eszközhöz. Kérjük, vegye fel a kapcsolatot az ügyfélszolgálattal.", "activation_refused")),
            ("POST", ["api", "device", "validate"]) => (200, Ok(new { active = false, entitlement_ok = false }, "Az eszköz nincs aktiválva.")),
            ("POST", ["api", "ai", "chat"]) => Chat(body!),
            ("GET", ["api", "ai", "usage"]) => (200, Ok(OpenAiUsage())),
            ("POST", ["api", "cegjelzo", "search"]) => Search(body!),
            ("GET", ["api", "cegjelzo", "usage"]) => (200, Ok(CegjelzoUsage())),
            ("GET", ["api", "support", "items"]) => (200, Ok(ListItems(request.QueryString))),
            ("POST", ["api", "support", "items"]) => CreateItem(body!),
            ("GET", ["api", "support", "items", var id]) => FindItem(id) is { } item ? (200, Ok(item)) : NotFound("A support elem nem található."),
            ("POST", ["api", "support", "items", var id, "messages"]) => AddMessage(id, body!),
            ("GET", ["api", "support", "attachments", _]) => NotFound("A csatolmány nem található."),
            _ => NotFound("Ismeretlen végpont.")
        };
        Reply(context, status, answer);
    }

    private static object Ok(object? data, string? message = null) => new { success = true, message, data };

    private static object Fail(string message, string type) => new { success = false, message, error = new { type, message } };

    private static (int, object) NotFound(string message) => (404, Fail(message, "not_found"));

    private static void Reply(HttpListenerContext context, int status, object answer)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(answer, Json));
        context.Response.Close();
    }

    private static int CountTokens(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;

    /// <summary>
    /// Replies with the number of messages and the last user question; tokens are the words of
    /// the prompt (system prompt and messages) and of the reply.
    /// </summary>
    private (int, object) Chat(JsonNode body)
    {
        var messages = body["messages"]!.AsArray().Select(m => (Role: (string?)m!["role"], Content: (string?)m["content"])).ToList();
        var question = messages.LastOrDefault(m => m.Role == "user").Content ?? string.Empty;
        var reply = $"A helyi RenbeTo szerver {messages.Count} üzenetet kapott. Az utolsó kérdés: „{question}”";
        var prompt = CountTokens((string?)body["system_prompt"]) + messages.Sum(m => CountTokens(m.Content));
        var completion = CountTokens(reply);
        var model = (string?)body["model"] ?? "renbeto-helyi";
        var (requests, tokens) = _chatByModel.GetValueOrDefault(model);
        _chatByModel[model] = (requests + 1, tokens + prompt + completion);
        return (200, Ok(new
        {
            open_ai = new { message = reply },
            usage = new { model, prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion }
        }));
    }

    private object OpenAiUsage()
    {
        var used = _chatByModel.Values.Sum(v => v.Tokens);
        return new
        {
            quota = Quota("OpenAI", OpenAiQuota, used),
            activity = new
            {
                total_requests = _chatByModel.Values.Sum(v => v.Requests),
                total_tokens = used,
                by_model = _chatByModel.Select(p => new { model = p.Key, requests = p.Value.Requests, total_tokens = p.Value.Tokens })
            }
        };
    }

    private object CegjelzoUsage() => new
    {
        quota = Quota("Cégjelző", CegjelzoQuota, _searches - _cacheHits),
        activity = new { total_requests = _searches, cache_hit_requests = _cacheHits, api_requests = _searches - _cacheHits }
    };

    private static object Quota(string service, long total, long used) => new
    {
        no_subscription = false, total, used, remaining = total - used,
        allocations = new[] { new { service_name = service, billing_cycle = "monthly", total, used, remaining = total - used } }
    };

    /// <summary>
    /// A repeated search within the cache lifetime (24 hours unless the request sets one) is a
    /// hit, unless the request forces a refresh or turns the cache off.
    /// </summary>
    private (int, object) Search(JsonNode body)
    {
        var taxNumber = (string?)body["adoszam"] ?? string.Empty;
        if (_companies[taxNumber] is not JsonObject company)
            return NotFound($"A Cégjelzőben nincs cég ezzel az adószámmal: {taxNumber}.");

        var now = DateTimeOffset.UtcNow;
        var hit = (bool?)body["use_cache"] != false && (bool?)body["force_refresh"] != true
                  && _cacheExpiry.TryGetValue(taxNumber, out var expiry) && expiry > now;
        if (!hit)
            _cacheExpiry[taxNumber] = now.AddMinutes((int?)body["cache_ttl_minutes"] ?? ((int?)body["cache_ttl_hours"] ?? 24) * 60);
        _searches++;
        if (hit) _cacheHits++;
        return (200, Ok(new
        {
            company_data = company["company_data"],
            financials_data = company["financials_data"],
            cache = new { hit, expires_at = _cacheExpiry[taxNumber].ToString("O") }
        }));
    }

    private IEnumerable<JsonObject> ListItems(NameValueCollection query)
    {
        bool Matches(JsonObject item, string key) => query[key] is not { } value || string.Equals((string?)item[key], value, StringComparison.OrdinalIgnoreCase);
        var search = query["search"];
        return _items.Where(i => Matches(i, "type") && Matches(i, "status")
            && (search == null || $"{i["subject"]} {i["description"]}".Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private JsonObject? FindItem(string id) => int.TryParse(id, out var n) && n >= 1 && n <= _items.Count ? _items[n - 1] : null;

    private (int, object) CreateItem(JsonNode body)
    {
        var item = body["item"]!.DeepClone().AsObject();
        var now = DateTimeOffset.UtcNow.ToString("O");
        item["id"] = _items.Count + 1;
        item["status"] = "new";
        item["created_at"] = now;
        item["updated_at"] = now;
        item["attachments"] = StoreFiles(body["attachments"]);
        item["messages"] = new JsonArray();
        _items.Add(item);
        return (201, Ok(item));
    }

    private (int, object) AddMessage(string id, JsonNode body)
    {
        if (FindItem(id) is not { } item)
            return NotFound("A support elem nem található.");
        var request = body["message"]!;
        var messages = item["messages"]!.AsArray();
        var now = DateTimeOffset.UtcNow.ToString("O");
        var message = new JsonObject
        {
            ["id"] = messages.Count + 1,
            ["message"] = (string?)request["message"],
            ["author_device_name"] = (string?)request["metadata"]?["device_name"],
            ["created_at"] = now,
            ["attachments"] = StoreFiles(body["attachments"])
        };
        messages.Add(message);
        item["updated_at"] = now;
        return (201, Ok(message));
    }

    private JsonArray StoreFiles(JsonNode? attachments) => new((attachments?.AsArray() ?? []).Select(a =>
    {
        var content = Convert.FromBase64String((string)a!["content"]!);
        _files.Add(((string?)a["file_name"] ?? "csatolmany.bin", (string?)a["media_type"] ?? "application/octet-stream", content));
        return (JsonNode)new JsonObject { ["id"] = _files.Count, ["original_filename"] = _files[^1].Name, ["size_bytes"] = content.Length };
    }).ToArray());
}
