using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EvraTia.Shared.Library.Services;

namespace NortaLio.Tests;

/// <summary>
/// AI Asszisztens (job 40) on the sample company, with the RenbeTo stand-in. The view model's
/// constructor needs WPF (DispatcherTimer), so its methods run on an instance made without it, with
/// the fields they read set as InitializeAssistant sets them.
/// </summary>
[Collection(nameof(AppSettings))]
public class AiAssistantTests : CompanyTest
{
    /// <summary>
    /// Static is included so Call also finds static methods, which it invokes with a null target.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private readonly RenbeToStandIn _renbeTo = new();
    private readonly RenbeToApiService _api;
    private readonly string _company = SampleCompany.CreateImported();

    public AiAssistantTests()
    {
        _api = _renbeTo.Api;
        _api.LoadDeviceToken("teszt");
    }

    public override void Dispose()
    {
        _renbeTo.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// The null-forgiving GetMethod means a renamed or missing method fails here with a
    /// NullReferenceException rather than a clearer message.
    /// </summary>
    private static object? Call(object? target, string method, params object?[] args)
        => typeof(AiAssistantViewModel).GetMethod(method, Private)!.Invoke(target, args);

    /// <summary>
    /// The reply task's generic type is not known here, so it is awaited as a plain Task and its
    /// Result, then the reply's Content, are read by reflection. A null reply gives null, which the
    /// chat test relies on after another company is opened.
    /// </summary>
    private static async Task<object?> Reply(AiAssistantViewModel vm, AiChatConversation conversation)
    {
        var task = (Task)Call(vm, "ReceiveReplyAsync", conversation, CancellationToken.None)!;
        await task;
        var reply = task.GetType().GetProperty("Result")!.GetValue(task);
        return reply?.GetType().GetProperty("Content")!.GetValue(reply);
    }

    private AiAssistantViewModel Assistant()
    {
        // GetUninitializedObject skips the constructor, so every field stays null or default
        // except the five set below; a tested method that reads any other field would fail here.
        var vm = (AiAssistantViewModel)RuntimeHelpers.GetUninitializedObject(typeof(AiAssistantViewModel));
        foreach (var (name, value) in new (string, object)[] { ("_apiService", _api), ("_systemPrompt", "Légy tömör."),
            ("_companyFilePath", AiChatStorageService.NormalizeCompanyPath(_company)!),
            ("_databasePlugin", new DatabasePlugin(new DuckDbDatabaseService(), _company)), ("_navigationPlugin", new NavigationPlugin(_company)) })
            typeof(AiAssistantViewModel).GetField(name, Private)!.SetValue(vm, value);
        // The chat test shows a reply is only produced while this open company matches the view
        // model's company; it later changes this value to see the reply refused.
        AppSettings.Instance.OpenCompanyFilePath = _company;
        return vm;
    }

    /// <summary>
    /// Sums amount per partner over the audit entries; two tests reuse the resulting table.
    /// </summary>
    private async Task<LocalAnalysisResult> AmountByPartner(LocalAnalysisSession session)
        => await session.QueryBusinessDataAsync(JsonSerializer.SerializeToElement(new { source = "auditxml_entries", measure = "amount", groupBy = new[] { "partner" } }));

    [Fact]
    public async Task FixedQuarterlyQuestionRunsTheLocalRanking()
    {
        // A general question about the biggest customers is not taken as the direct quarterly
        // request and gives null.
        Assert.Null(Call(null, "ReadDirectQuarterlyCustomerRequest", "Kik voltak a legnagyobb vevők?"));
        var args = (JsonElement)Call(null, "ReadDirectQuarterlyCustomerRequest",
            "Mutasd meg a 2024. évi top 5 vevőt negyedéves bontásban a teljes AuditXML állomány alapján!")!;
        using var session = new LocalAnalysisSession(_company);

        var result = await session.GetTopAuditXmlCustomersByQuarterAsync(args);

        // Only the year is extracted; "top 5" and "AuditXML" leave no argument in the JSON.
        Assert.Equal("{\"year\":2024}", args.GetRawText());
        // Each row is formatted from columns 1, 2, 3 and 5. The expected list has three rows,
        // fewer than the five asked for.
        var rows = result.Table.Rows.Cast<DataRow>().Select(r => $"{r[1]}/{r[2]} {r[3]} {r[5]}").ToArray();
        Assert.Equal(["4/1 Dunamenti Építő Zrt. 3467100", "4/2 Alpine Handels GmbH 1850400", "4/3 Balaton Vendéglátó Kft. 127000"], rows);
    }

    [Fact]
    public async Task OrdinaryQuestionIsAnsweredByTheModelAndTheConversationIsStored()
    {
        var vm = Assistant();
        var conversation = new AiChatConversation { ConversationId = Guid.NewGuid(), PreviewText = "Decemberi forgalom",
            Messages = [new("assistant", "Szia!"), new("user", "Mennyi volt a decemberi forgalom?")] };

        var content = (string)(await Reply(vm, conversation))!;

        Assert.Equal("A helyi RenbeTo szerver 1 üzenetet kapott. Az utolsó kérdés: „Mennyi volt a decemberi forgalom?”", content);
        // The token usage reported with the reply is added to the conversation.
        Assert.True(conversation.SessionTotalTokens > 0);
        conversation.Messages.Add(new("assistant", content));
        // Saved under another spelling of the same path, found under the plain one.
        var companyPath = Path.Combine(Path.GetDirectoryName(_company)!, ".", Path.GetFileName(_company));
        AiChatStorageService.SaveConversation(companyPath, conversation);
        var listed = Assert.Single(AiChatStorageService.GetConversationSummaries(_company));
        Assert.Equal((conversation.ConversationId, "Decemberi forgalom"), (listed.ConversationId, listed.DisplayTitle));
        var loaded = AiChatStorageService.LoadConversation(_company, conversation.ConversationId)!;
        Assert.Equal(content, loaded.Messages[^1].Content);
        // After deletion, both the summary list and loading by id must come back empty.
        AiChatStorageService.DeleteConversation(_company, conversation.ConversationId);
        Assert.Empty(AiChatStorageService.GetConversationSummaries(_company));
        Assert.Null(AiChatStorageService.LoadConversation(_company, conversation.ConversationId));

        // Once another company is open, the messages are not built and nothing goes out.
        AppSettings.Instance.OpenCompanyFilePath = _company + ".masik";
        Assert.Null(await Reply(vm, conversation));
        Assert.Equal(1, (await _api.GetOpenAiUsageAsync()).Data!.Activity!.TotalRequests);
    }

    [Fact]
    public async Task FunctionsTheModelCallsAnswerFromTheSampleCompany()
    {
        var vm = Assistant();
        using var session = new LocalAnalysisSession(_company);
        // ParseFunctionCall reads the JSON inside one function_call tag into a name and args, here
        // GetTopPartnersFromLedgerAsync with limit 1.
        var call = ((string Name, JsonElement Args)?)Call(null, "ParseFunctionCall",
            "<function_call>{\"name\": \"GetTopPartnersFromLedgerAsync\", \"args\": {\"limit\": 1}}</function_call>");

        var local = await AmountByPartner(session);
        var ledger = await (Task<string>)Call(vm, "ExecuteFunctionAsync", call!.Value.Name, call.Value.Args)!;
        var search = await (Task<string>)Call(vm, "ExecuteFunctionAsync", "SearchTransactionsByTextAsync", JsonSerializer.SerializeToElement(new { searchText = "BÉRLETI" }))!;

        Assert.Equal(("Mátra Logisztika Kft.", 6134100m), ((string)local.Table.Rows[0][0], (decimal)local.Table.Rows[0][1]));
        // With limit 1 the ledger answer has a single ranked row, the same partner the local query
        // puts first, and no Dunamenti row.
        Assert.Contains("| 1 | Mátra Logisztika Kft. | 14672031-2-10 | 4 |", ledger);
        Assert.DoesNotContain("Dunamenti", ledger);
        Assert.StartsWith("Találatok (4 db):", search);
        // Two function_call tags in one text give null rather than the first call.
        Assert.Null(Call(null, "ParseFunctionCall", "<function_call>{\"name\":\"A\"}</function_call><function_call>{\"name\":\"B\"}</function_call>"));
        // An unknown function name comes back as an error text instead of an exception.
        Assert.Equal("❌ Ismeretlen funkció: Torol", await (Task<string>)Call(vm, "ExecuteFunctionAsync", "Torol", default(JsonElement))!);
    }

    [Fact]
    public async Task WithLocalResultsOnlyNoEntryValueLeaves()
    {
        using var session = new LocalAnalysisSession(_company);
        var result = await AmountByPartner(session);
        // The assistant's earlier answer holds a value; only user turns may go out.
        var conversation = new AiChatConversation { Messages = [new("user", "Kik a legnagyobb partnerek?"), new("assistant", "Mátra Logisztika Kft.")] };
        // CreateOutboundContext copies only the user turns, so the assistant's earlier answer
        // naming a partner is left out.
        var context = (AiOutboundContext)Call(null, "CreateOutboundContext", conversation)!;
        // The added function result carries only the result's ModelMetadata; the loop below checks
        // that it holds none of the table's values.
        context.AddUser("<function_result>" + result.ModelMetadata + "</function_result>");
        var extract = AiOutboundExtract.BuildApproved(result, ["partner", "amount"], 25)!;
        AiDataSharingSettings.Save(_company, new AiDataSharingPolicy { Mode = AiDataSharingMode.LocalResults });
        var policy = AiDataSharingSettings.Load(_company);

        // Built with no extract and no policy, as a plain chat would go out.
        var sent = string.Join("\n", context.BuildMessages(20, null, null, null).Select(m => m.Content));

        // Every non-empty cell of the result table, partner names and amounts alike, must be
        // absent from the outgoing text.
        foreach (var value in result.Table.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray).Select(v => $"{v}").Where(v => v != ""))
            Assert.DoesNotContain(value, sent);
        // Under LocalResults no extract may be sent, and BuildMessages refuses one with an
        // InvalidOperationException.
        Assert.False(AiOutboundContext.CanSend(extract, policy, null));
        Assert.Throws<InvalidOperationException>(() => context.BuildMessages(20, extract, policy, null));
        // A chat limited to local results keeps that limit under a broader company mode.
        Assert.False(AiOutboundContext.CanSend(extract, new AiDataSharingPolicy { Mode = AiDataSharingMode.ApprovedExtract }, AiDataSharingMode.LocalResults));
        // An unreadable policy file falls back to the mode that shares the least.
        File.WriteAllText(Path.Combine(AiChatStorageService.CompanyFolder(_company), "sharing.json"), "{\"Mode\":\"ApprovedExtract\"");
        Assert.Equal(AiDataSharingMode.LocalResults, AiDataSharingSettings.Load(_company).Mode);
    }

    [Fact]
    public async Task AnApprovedExtractGoesOutOnceWithinTheBoundAndIsLogged()
    {
        using var session = new LocalAnalysisSession(_company);
        // The extract is bounded to 2 rows.
        var extract = AiOutboundExtract.BuildApproved(await AmountByPartner(session), ["partner", "amount"], 2)!;
        AiDataSharingSettings.Save(_company, new AiDataSharingPolicy { Mode = AiDataSharingMode.ApprovedExtract });
        var policy = AiDataSharingSettings.Load(_company);
        var context = new AiOutboundContext();
        // 25 user turns, more than the 20-message limit used below.
        for (var turn = 1; turn <= 25; turn++) context.AddUser("Kérdés " + turn);

        Assert.True(AiOutboundContext.CanSend(extract, policy, null));
        var messages = context.BuildMessages(20, extract, policy, null);

        // 20 messages hold one that carries the extract plus the latest 19 questions, so turns 7
        // to 25 stay and turns 1 to 6 are dropped.
        Assert.Equal(20, messages.Count);
        Assert.Equal("Kérdés 7", messages[0].Content);
        Assert.EndsWith(extract.Json, messages[^1].Content);
        Assert.Contains("Mátra Logisztika Kft.", messages[^1].Content);
        // After one build the same extract can no longer be sent, and a second build throws.
        Assert.False(AiOutboundContext.CanSend(extract, policy, null));
        Assert.Throws<InvalidOperationException>(() => context.BuildMessages(20, extract, policy, null));
        var id = Guid.NewGuid();
        AiDataSharingSettings.RecordDisclosure(_company, id, extract);
        var logged = Assert.Single(AiDataSharingSettings.ReadDisclosures(_company));
        // The log entry records a manual, not automatic, disclosure of the two fields and of 2
        // rows, the bound given to BuildApproved.
        Assert.Equal((id, false, "partner,amount", 2), (logged.ConversationId, logged.IsAutomatic, string.Join(",", logged.Fields), logged.RowCount));
    }
}
