/*
 * View model for a desktop support centre: it lists support tickets and ideas from the API, shows
 * the selected one with its messages and files, creates new tickets, posts replies and saves
 * downloaded attachments. Every API reply arrives as a JsonElement and is read by the tolerant
 * helpers at the bottom, which match property names case-insensitively and try several fallback
 * keys before filling the bound model collections. Changing SelectedSupportItem clears the detail
 * panes and starts a background detail load, which drops its result if the selection has moved on
 * by the time the reply comes back. Local files are collected per form through
 * AddCreateAttachments or AddMessageAttachments, with count, size and duplicate checks, and are
 * only read from disk when a request is sent. IsBusy and StatusText are shared by all commands.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using NortaLio.Services;
using Microsoft.Win32;

namespace NortaLio.ViewModels;

public partial class SupportCenterViewModel : ObservableObject
{
    /// <summary>
    /// API client supplied by the constructor and used by every load, create, send and download
    /// call.
    /// </summary>
    private readonly RenbeToApiService _apiService;
    /// <summary>
    /// Computed once in the constructor and then sent as hardware_id in the metadata of every
    /// created item and message.
    /// </summary>
    private readonly string _hardwareId;

    /// <summary>
    /// Per-list limit checked in AddAttachments: it applies to the create form and to the reply
    /// form separately, so each can hold five files.
    /// </summary>
    private const int MaxAttachments = 5;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; a file of exactly this size is still accepted, because
    /// AddAttachments only rejects lengths above it.
    /// </summary>
    private const long MaxAttachmentSizeBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Set by the load, create and send commands for the length of their API calls and cleared in
    /// their finally blocks.
    /// </summary>
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string statusText = string.Empty;

    /// <summary>
    /// Holds a Value from SupportTypes, not a Label; the string "idea" is the only value that
    /// unlocks the public idea options.
    /// </summary>
    [ObservableProperty] private string selectedType = "bug";
    [ObservableProperty] private string selectedPriority = "normal";
    [ObservableProperty] private bool isPublicIdea;
    [ObservableProperty] private bool allowPublicComments;

    [ObservableProperty] private string subject = string.Empty;
    [ObservableProperty] private string description = string.Empty;
    [ObservableProperty] private string contactName = Environment.UserName;
    [ObservableProperty] private string contactEmail = string.Empty;

    [ObservableProperty] private string searchText = string.Empty;

    /// <summary>
    /// Setting this runs OnSelectedSupportItemChanged, which empties the detail properties and
    /// collections below and then reloads them for the new item.
    /// </summary>
    [ObservableProperty] private SupportItemSummary? selectedSupportItem;
    [ObservableProperty] private string selectedItemDescription = string.Empty;
    [ObservableProperty] private string newMessageText = string.Empty;
    [ObservableProperty] private string selectedItemStatusText = string.Empty;
    [ObservableProperty] private string selectedItemMetaText = string.Empty;

    public ObservableCollection<SupportItemSummary> SupportItems { get; } = [];
    public ObservableCollection<SupportItemMessage> SelectedItemMessages { get; } = [];
    public ObservableCollection<SupportItemAttachment> SelectedItemAttachments { get; } = [];

    /// <summary>
    /// Files picked for a new ticket, kept apart from MessageAttachments so that a reply and a new
    /// ticket can be prepared side by side.
    /// </summary>
    public ObservableCollection<SupportLocalAttachment> CreateAttachments { get; } = [];
    public ObservableCollection<SupportLocalAttachment> MessageAttachments { get; } = [];

    /// <summary>
    /// Value is the code sent to the API and bound to SelectedType; Label is the Hungarian text
    /// shown in the picker.
    /// </summary>
    public IReadOnlyList<SupportSelectOption> SupportTypes { get; } =
    [
        new() { Value = "bug", Label = "Hibajegy" },
        new() { Value = "idea", Label = "Ötlet" }
    ];

    /// <summary>
    /// Same Value/Label split as SupportTypes, bound to SelectedPriority.
    /// </summary>
    public IReadOnlyList<SupportSelectOption> Priorities { get; } =
    [
        new() { Value = "low", Label = "Alacsony" },
        new() { Value = "normal", Label = "Normál" },
        new() { Value = "high", Label = "Magas" },
        new() { Value = "critical", Label = "Kritikus" }
    ];

    [ObservableProperty] private string localHardwareIdText = string.Empty;

    /// <summary>
    /// Version.ToString(3) keeps only major, minor and build; if the assembly has no version, the
    /// fallback text is sent as the client version.
    /// </summary>
    public string ClientVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "ismeretlen";

    public string OperatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    public SupportCenterViewModel(RenbeToApiService apiService)
    {
        _apiService = apiService;
        // The same identifier is shown to the user through LocalHardwareIdText, so it can be
        // matched with what the server stores.
        _hardwareId = EvraTia.Shared.Library.Services.HardwareIdService.GenerateHardwareId();
        LocalHardwareIdText = _hardwareId;
    }

    partial void OnSelectedTypeChanged(string value)
    {
        // Keeps the rule that only ideas can be public: switching to any other type clears both
        // public flags. The comparison ignores case, so "Idea" also counts as an idea.
        if (!string.Equals(value, "idea", StringComparison.OrdinalIgnoreCase))
        {
            IsPublicIdea = false;
            AllowPublicComments = false;
        }
    }

    partial void OnIsPublicIdeaChanged(bool value)
    {
        // Public comments only make sense on a public idea, so turning IsPublicIdea off also turns
        // AllowPublicComments off.
        if (!value)
            AllowPublicComments = false;
    }

    partial void OnSelectedSupportItemChanged(SupportItemSummary? value)
    {
        // Old details are cleared before the new load starts, so the panes are empty rather than
        // stale while the request runs, and they stay empty when the selection becomes null.
        SelectedItemMessages.Clear();
        SelectedItemAttachments.Clear();
        SelectedItemDescription = string.Empty;
        SelectedItemStatusText = string.Empty;
        SelectedItemMetaText = string.Empty;

        // The load is started without waiting because a property-change hook cannot await.
        // LoadSupportItemDetailsAsync checks the selection itself after its API call returns.
        if (value is not null)
            _ = LoadSupportItemDetailsAsync(value.Id);
    }

    [RelayCommand]
    public async Task InitializeAsync() => await LoadSupportItemsAsync();

    [RelayCommand]
    public async Task LoadSupportItemsAsync()
    {
        IsBusy = true;
        try
        {
            // Type and status filters are always null; only the trimmed search text narrows the
            // list, and blank text is sent as null so that no search is applied.
            var response = await _apiService.GetSupportItemsAsync(
                type: null,
                status: null,
                search: string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim());

            // Success != true covers both a null response and an explicit failure; an Undefined
            // Data element means the reply carried no payload to parse.
            if (response?.Success != true || response.Data.ValueKind == JsonValueKind.Undefined)
            {
                StatusText = response?.Message ?? "A support elemek lekérése sikertelen.";
                return;
            }

            // The id is kept before the list is replaced, so the selection can be moved onto the
            // matching object in the freshly loaded list.
            var oldSelectedId = SelectedSupportItem?.Id;

            // Entries that are not JSON objects become null in ParseSupportItemSummary and are
            // removed here. Sorting puts the newest first, by UpdatedAt and then CreatedAt; items
            // with neither readable date get DateTime.MinValue and end up last.
            var items = ExtractSupportItems(response.Data)
                .Select(ParseSupportItemSummary)
                .Where(i => i is not null)
                .Cast<SupportItemSummary>()
                .OrderByDescending(i => ParseDate(i.UpdatedAt) ?? ParseDate(i.CreatedAt) ?? DateTime.MinValue)
                .ToList();

            SupportItems.Clear();
            foreach (var item in items)
                SupportItems.Add(item);

            // If the previously selected id is no longer in the list, FirstOrDefault returns null,
            // which clears the selection and its detail panes.
            if (oldSelectedId.HasValue)
                SelectedSupportItem = SupportItems.FirstOrDefault(i => i.Id == oldSelectedId.Value);

            StatusText = $"{SupportItems.Count:N0} support bejelentés betöltve.";
        }
        catch (Exception ex)
        {
            StatusText = "Hiba a support elemek betöltésekor: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task CreateSupportItemAsync()
    {
        // Both checks run before IsBusy is set, so a missing subject or description shows a
        // warning without starting a request.
        if (string.IsNullOrWhiteSpace(Subject))
        {
            Dialog.Warning("A tárgy megadása kötelező.", "Hiányzó adat");
            return;
        }

        if (string.IsNullOrWhiteSpace(Description))
        {
            Dialog.Warning("A leírás megadása kötelező.", "Hiányzó adat");
            return;
        }

        IsBusy = true;
        try
        {
            // The public flags are checked against the type again here: a bug always goes out with
            // IsPublic and AllowPublicComments false, and comments can only be true when the idea
            // is also public. Blank contact fields are sent as null rather than as empty strings.
            var createRequest = new RenbeToSupportItemCreateRequest
            {
                Type = SelectedType,
                Subject = Subject.Trim(),
                Description = Description.Trim(),
                Priority = SelectedPriority,
                IsPublic = string.Equals(SelectedType, "idea", StringComparison.OrdinalIgnoreCase) ? IsPublicIdea : false,
                AllowPublicComments = string.Equals(SelectedType, "idea", StringComparison.OrdinalIgnoreCase) && IsPublicIdea ? AllowPublicComments : false,
                ContactName = string.IsNullOrWhiteSpace(ContactName) ? null : ContactName.Trim(),
                ContactEmail = string.IsNullOrWhiteSpace(ContactEmail) ? null : ContactEmail.Trim(),
                ClientVersion = ClientVersion,
                OperatingSystem = OperatingSystem,
                Metadata = new
                {
                    hardware_id = _hardwareId,
                    device_name = Environment.MachineName,
                    client_type = "desktop"
                }
            };

            // BuildFileAttachments is lazy, so the files are read from disk only when the API
            // service enumerates the sequence; files deleted since they were picked are skipped.
            var response = await _apiService.CreateSupportItemAsync(createRequest, BuildFileAttachments(CreateAttachments));

            if (response?.Success != true)
            {
                Dialog.Warning(response?.Message ?? "A bejelentés létrehozása sikertelen.", "API hiba");
                return;
            }

            Dialog.Info("A bejelentés sikeresen létrejött.", "Siker");

            // The form is reset only after the server accepts the item. On failure, the typed text
            // and attachments stay so the user can try again.
            ClearCreateForm();
            await LoadSupportItemsAsync();
        }
        catch (Exception ex)
        {
            Dialog.Error("Hiba a bejelentés létrehozásakor:\n\n" + ex.Message, "Hiba");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SendMessageAsync()
    {
        if (SelectedSupportItem is null)
        {
            Dialog.Warning("Nincs kiválasztott support elem.", "Figyelmeztetés");
            return;
        }

        // A reply needs text, at least one attachment, or both; text that is only whitespace
        // counts as missing.
        if (string.IsNullOrWhiteSpace(NewMessageText) && MessageAttachments.Count == 0)
        {
            Dialog.Warning("Adjon meg üzenetet, vagy csatoljon fájlt.", "Figyelmeztetés");
            return;
        }

        IsBusy = true;
        try
        {
            var messageRequest = new RenbeToSupportMessageCreateRequest
            {
                Message = string.IsNullOrWhiteSpace(NewMessageText) ? null : NewMessageText.Trim(),
                Metadata = new
                {
                    hardware_id = _hardwareId,
                    device_name = Environment.MachineName,
                    client_type = "desktop"
                }
            };

            // SelectedSupportItem.Id is read before and after the await. If the selection changes
            // during the call, the reloads that follow use the newly selected item.
            var response = await _apiService.CreateSupportMessageAsync(
                SelectedSupportItem.Id,
                messageRequest,
                BuildFileAttachments(MessageAttachments));

            if (response?.Success != true)
            {
                Dialog.Warning(response?.Message ?? "Az üzenet küldése sikertelen.", "API hiba");
                return;
            }

            NewMessageText = string.Empty;
            MessageAttachments.Clear();

            // The details are reloaded to show the new message, then the list is reloaded because
            // the item's update time, and so its sort position, has changed.
            await LoadSupportItemDetailsAsync(SelectedSupportItem.Id);
            await LoadSupportItemsAsync();
        }
        catch (Exception ex)
        {
            Dialog.Error("Hiba az üzenet küldésekor:\n\n" + ex.Message, "Hiba");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task DownloadAttachmentAsync(SupportItemAttachment attachment)
    {
        // Id 0 is what ParseSupportAttachment assigns when the server gives no usable id, so such
        // entries cannot be downloaded and are ignored.
        if (attachment is null || attachment.Id <= 0)
            return;

        try
        {
            // The file is downloaded before the save dialog opens; if the user cancels, the
            // downloaded bytes are simply discarded.
            var result = await _apiService.DownloadSupportAttachmentAsync(attachment.Id);
            var safeName = string.IsNullOrWhiteSpace(result.FileName) ? "support_attachment.bin" : result.FileName;

            var dialog = new SaveFileDialog
            {
                FileName = safeName,
                Title = "Csatolmány mentése"
            };

            if (dialog.ShowDialog() != true)
                return;

            await File.WriteAllBytesAsync(dialog.FileName, result.Content);
            StatusText = $"Csatolmány mentve: {dialog.FileName}";
        }
        catch (Exception ex)
        {
            Dialog.Error("Hiba a csatolmány mentésekor:\n\n" + ex.Message, "Hiba");
        }
    }

    /// <summary>
    /// Entry points for file pickers or drag-and-drop; both share the checks in AddAttachments,
    /// each against its own list.
    /// </summary>
    public void AddCreateAttachments(IEnumerable<string> filePaths) => AddAttachments(CreateAttachments, filePaths);

    public void AddMessageAttachments(IEnumerable<string> filePaths) => AddAttachments(MessageAttachments, filePaths);

    [RelayCommand]
    public void RemoveCreateAttachment(SupportLocalAttachment? attachment)
    {
        if (attachment is not null)
            CreateAttachments.Remove(attachment);
    }

    [RelayCommand]
    public void RemoveMessageAttachment(SupportLocalAttachment? attachment)
    {
        if (attachment is not null)
            MessageAttachments.Remove(attachment);
    }

    /// <summary>
    /// Fills the detail panes for one item. The body sits inside a catch-all, so a failed request
    /// or unexpected JSON leaves the panes as OnSelectedSupportItemChanged left them.
    /// </summary>
    private async Task LoadSupportItemDetailsAsync(int itemId)
    {
        try
        {
            var response = await _apiService.GetSupportItemAsync(itemId);
            // Guards against stale replies. If the user selects item 7 and then item 9 before item
            // 7's reply arrives, item 7's result is dropped here instead of overwriting item 9's
            // details.
            if (SelectedSupportItem?.Id != itemId)
                return;
            if (response?.Success != true || response.Data.ValueKind == JsonValueKind.Undefined)
                return;

            // Accepts either the item itself or an object that wraps it under an "item" key.
            var item = ExtractSupportItemObject(response.Data);
            SelectedItemDescription = GetString(item, "description") ?? string.Empty;
            SelectedItemStatusText = $"Státusz: {GetString(item, "status") ?? "ismeretlen"}  |  Prioritás: {GetString(item, "priority") ?? "n/a"}";

            var createdAt = GetString(item, "created_at");
            var updatedAt = GetString(item, "updated_at");
            SelectedItemMetaText = $"Létrehozva: {FormatDate(createdAt)}   |   Utolsó módosítás: {FormatDate(updatedAt)}";

            SelectedItemMessages.Clear();
            if (TryGetProperty(item, "messages", out var messagesElement) && messagesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var msgElement in messagesElement.EnumerateArray())
                {
                    // Author names are tried in order (user, device, generic name, creator) and
                    // the first present string or number is used, so device-sent messages without
                    // a user name still show a sender.
                    var message = new SupportItemMessage
                    {
                        Author = GetString(msgElement, "author_user_name") ?? GetString(msgElement, "author_device_name") ?? GetString(msgElement, "author_name") ?? GetString(msgElement, "created_by_name") ?? "Ismeretlen",
                        Message = GetString(msgElement, "message") ?? string.Empty,
                        CreatedAt = FormatDate(GetString(msgElement, "created_at"))
                    };

                    // Attachments can appear both on each message and on the item itself; the
                    // per-message ones go into the message's own collection.
                    if (TryGetProperty(msgElement, "attachments", out var attachmentsElement) && attachmentsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var att in attachmentsElement.EnumerateArray())
                            message.Attachments.Add(ParseSupportAttachment(att));
                    }

                    SelectedItemMessages.Add(message);
                }
            }

            SelectedItemAttachments.Clear();
            if (TryGetProperty(item, "attachments", out var fileAttachmentsElement) && fileAttachmentsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var att in fileAttachmentsElement.EnumerateArray())
                    SelectedItemAttachments.Add(ParseSupportAttachment(att));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// File name and size are looked up under several possible keys, in order, with a placeholder
    /// name and size 0 when none of them is present.
    /// </summary>
    private static SupportItemAttachment ParseSupportAttachment(JsonElement at) => new()
    {
        Id = GetInt(at, "id") ?? 0,
        FileName = GetString(at, "original_filename") ?? GetString(at, "file_name") ?? GetString(at, "filename") ?? "csatolmány",
        SizeBytes = GetLong(at, "size_bytes") ?? GetLong(at, "file_size") ?? GetLong(at, "size") ?? 0
    };

    /// <summary>
    /// Reset to the same defaults the fields start with. Setting SelectedType to "bug" would clear
    /// the public flags anyway through OnSelectedTypeChanged; they are also set explicitly here.
    /// </summary>
    private void ClearCreateForm()
    {
        Subject = string.Empty;
        Description = string.Empty;
        SelectedType = "bug";
        SelectedPriority = "normal";
        IsPublicIdea = false;
        AllowPublicComments = false;
        CreateAttachments.Clear();
    }

    /// <summary>
    /// Iterator: nothing is read until the caller enumerates it, and a file that no longer exists
    /// at that point is left out without a message.
    /// </summary>
    private static IEnumerable<RenbeToFileAttachment> BuildFileAttachments(IEnumerable<SupportLocalAttachment> items)
    {
        foreach (var item in items)
        {
            if (!File.Exists(item.FilePath))
                continue;

            yield return new RenbeToFileAttachment
            {
                FileName = GetUploadSafeFileName(item.FileName),
                Content = File.ReadAllBytes(item.FilePath),
                MediaType = GetMediaType(item.FilePath)
            };
        }
    }

    /// <summary>
    /// Builds an ASCII-friendly name for upload. The base name is decomposed with FormD so that
    /// accents become separate non-spacing marks, which are dropped. Spaces become '_', and every
    /// other character except letters, digits, '-', '.' and '_' is removed. For example, "Árvíztűrő
    /// tükör (1).pdf" becomes "Arvizturo_tukor_1.pdf".
    /// </summary>
    private static string GetUploadSafeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return "attachment.bin";

        // The extension is taken from the original name and added back unchanged, so only the base
        // name goes through the filtering.
        var extension = Path.GetExtension(fileName);
        var baseName = Path.GetFileNameWithoutExtension(fileName).Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(baseName.Length);

        foreach (var ch in baseName)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_')
                sb.Append(ch);
            else if (char.IsWhiteSpace(ch))
                sb.Append('_');
        }

        // Leading and trailing '_' and '.' are trimmed. A name made only of removed characters,
        // such as "###.txt", ends up empty and becomes "attachment.txt".
        var safeBase = sb.ToString().Normalize(NormalizationForm.FormC).Trim(['_', '.']);
        if (string.IsNullOrWhiteSpace(safeBase))
            safeBase = "attachment";

        return safeBase + extension;
    }

    /// <summary>
    /// The extension is lower-cased first, so ".PDF" matches too; any extension not listed is sent
    /// as application/octet-stream.
    /// </summary>
    private static string GetMediaType(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".xls" => "application/vnd.ms-excel",
            ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
            ".csv" => "text/csv",
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".xml" => "application/xml",
            ".zip" => "application/zip",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Rules applied to each path, in order: stop completely once the list holds MaxAttachments
    /// items (one message, remaining paths not examined); skip missing files silently; skip a path
    /// already in the list, comparing case-insensitively; warn about and skip files over the size
    /// limit. For example, with 4 files already attached and 3 dropped, the first is added and the
    /// limit message appears at the second.
    /// </summary>
    private void AddAttachments(ObservableCollection<SupportLocalAttachment> target, IEnumerable<string> filePaths)
    {
        foreach (var path in filePaths)
        {
            if (target.Count >= MaxAttachments)
            {
                Dialog.Info($"Legfeljebb {MaxAttachments} csatolmány adható hozzá.", "Korlát");
                return;
            }

            if (!File.Exists(path))
                continue;

            if (target.Any(a => string.Equals(a.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                continue;

            var info = new FileInfo(path);
            if (info.Length > MaxAttachmentSizeBytes)
            {
                Dialog.Warning($"A fájl túl nagy: {info.Name} (max. 10 MB).", "Korlát");
                continue;
            }

            target.Add(new SupportLocalAttachment
            {
                FilePath = path,
                FileName = info.Name,
                SizeBytes = info.Length
            });
        }
    }

    /// <summary>
    /// Accepts three payload shapes: a bare array, an object with an "items" array, or an object
    /// with a "data" array, tried in that order. Anything else gives an empty list, which the
    /// caller reports as zero loaded items.
    /// </summary>
    private static IEnumerable<JsonElement> ExtractSupportItems(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().ToList();

        if (data.ValueKind == JsonValueKind.Object)
        {
            if (TryGetProperty(data, "items", out var rowsElement) && rowsElement.ValueKind == JsonValueKind.Array)
                return rowsElement.EnumerateArray().ToList();

            if (TryGetProperty(data, "data", out var nested) && nested.ValueKind == JsonValueKind.Array)
                return nested.EnumerateArray().ToList();
        }

        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Non-object data is passed back as it is. The later GetString and TryGetProperty calls on it
    /// then find nothing, so the details show their fallback texts.
    /// </summary>
    private static JsonElement ExtractSupportItemObject(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Object)
        {
            if (TryGetProperty(data, "item", out var itemElement) && itemElement.ValueKind == JsonValueKind.Object)
                return itemElement;

            return data;
        }

        return data;
    }

    /// <summary>
    /// Returns null for non-object entries so that the caller can filter them out. A missing or
    /// non-integer id becomes 0, and the dates are already converted to local display text here.
    /// </summary>
    private static SupportItemSummary? ParseSupportItemSummary(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;

        return new SupportItemSummary
        {
            Id = GetInt(item, "id") ?? 0,
            Type = GetString(item, "type") ?? string.Empty,
            Subject = GetString(item, "subject") ?? "(nincs tárgy)",
            Status = GetString(item, "status") ?? string.Empty,
            Priority = GetString(item, "priority") ?? string.Empty,
            CreatedAt = FormatDate(GetString(item, "created_at")),
            UpdatedAt = FormatDate(GetString(item, "updated_at")),
            DeviceId = GetStringFromMetadata(item, "hardware_id")
        };
    }

    /// <summary>
    /// The device id is read from the item's nested "metadata" object, the same place where this
    /// client writes hardware_id when creating items.
    /// </summary>
    private static string? GetStringFromMetadata(JsonElement item, string key)
    {
        if (!TryGetProperty(item, "metadata", out var metadata) || metadata.ValueKind != JsonValueKind.Object)
            return null;

        return GetString(metadata, key);
    }

    /// <summary>
    /// Numbers are returned as their raw JSON text and booleans as "true"/"false". Null, object and
    /// array values give null, so the ?? fallbacks in the callers move on to the next key.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string such as "42", parsed with the invariant culture.
    /// Fractions, values outside the int range and other kinds give null.
    /// </summary>
    private static int? GetInt(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var intValue))
            return intValue;

        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue))
            return intValue;

        return null;
    }

    /// <summary>
    /// Same rules as GetInt but for 64-bit values, so file sizes above about 2 GB can still be
    /// read.
    /// </summary>
    private static long? GetLong(JsonElement element, string propertyName)
    {
        if (!TryGetProperty(element, propertyName, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var longValue))
            return longValue;

        if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out longValue))
            return longValue;

        return null;
    }

    /// <summary>
    /// Looks up a property by name ignoring case, and the first match wins; on anything that is not
    /// an object it returns false with a default element.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // First attempt: invariant culture, treating a timestamp without a zone as UTC and
        // converting any offset to UTC. The second attempt uses the current culture's formats for
        // strings the first one rejects.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed;

        if (DateTime.TryParse(value, out parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// Converts a parseable timestamp to local time as "yyyy.MM.dd HH:mm". Unparseable text is
    /// returned unchanged and null stays null, so odd server values are still shown rather than
    /// lost.
    /// </summary>
    private static string? FormatDate(string? value)
    {
        return ParseDate(value)?.ToLocalTime().ToString("yyyy.MM.dd HH:mm") ?? value;
    }
}
