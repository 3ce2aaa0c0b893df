using System.Reflection;
using System.Text.Json;
using EvraTia.Shared.Library.Services;
using NortaLio.Stubs;

namespace NortaLio.Tests;

/// <summary>The RenbeTo stand-in on 127.0.0.1 with the Cégjelző data of Data/RenbeTo, and a client of it.</summary>
internal sealed class RenbeToStandIn : IDisposable
{
    private readonly RenbeToServer _server = new(SampleCompany.Data("RenbeTo", "cegjelzo.json"));
    internal RenbeToApiService Api { get; }

    internal RenbeToStandIn()
    {
        _server.Start();
        // The client is built only after Start, because BaseAddress is known only once the server
        // is running.
        Api = new RenbeToApiService(_server.BaseAddress);
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>The RenbeTo client and the callers that can run without a WPF Application, against the RenbeTo stand-in.</summary>
[Collection(nameof(AppSettings))]
public class RenbeToTests : CompanyTest
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly RenbeToStandIn _renbeTo = new();
    private readonly RenbeToApiService _api;

    public RenbeToTests() => _api = _renbeTo.Api;

    public override void Dispose()
    {
        _renbeTo.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task DeviceActivationIsRefusedAndAPlantedTokenDoesNotPassValidation()
    {
        var vm = new DeviceActivationViewModel(_api);
        await vm.ActivateAsync();
        // An empty activation code is refused before any request is sent.
        Assert.Equal("Kérjük, adja meg az aktiváló kódot.", vm.ErrorMessage);

        vm.ActivationCode = "abcd-1234";
        await vm.ActivateAsync();
        Assert.StartsWith("Az aktiváló kód nem érvényes", vm.ErrorMessage);
        Assert.False(vm.ActivationSucceeded);
        // A refused activation leaves no token in the client, in the settings file, or for chat,
        // which throws without one.
        Assert.Null(_api.GetDeviceToken());
        await Assert.ThrowsAsync<InvalidOperationException>(() => _api.ChatAsync([RenbeToChatMessage.User("x")], "r", null));
        var settings = SettingsFileService.LoadSettings();
        Assert.Null(settings.RenbeToDeviceToken);

        settings.RenbeToDeviceToken = "kitalalt";
        SettingsFileService.SaveSettings(settings);
        AppSettings.Instance.HasValidAccess = true;
        await vm.RefreshStatusAsync();
        Assert.False(vm.HasLicense);
        Assert.False(AppSettings.Instance.HasValidAccess);

        // Port 1 on the loopback address, where the connection fails, gives the connection error
        // instead of a refusal from the server.
        var offline = new DeviceActivationViewModel(new RenbeToApiService("http://127.0.0.1:1/")) { ActivationCode = "ABCD" };
        await offline.ActivateAsync();
        Assert.Equal("Nem sikerült kapcsolódni a szerverhez. Kérjük, ellenőrizze az internetkapcsolatát.", offline.ErrorMessage);
    }

    [Fact]
    public async Task CegjelzoSearchAnswersTheCompanyAndCachesARepeat()
    {
        _api.LoadDeviceToken("teszt");

        var first = (await _api.CegjelzoSearchAsync("12345678")).Data!;
        var company = JsonSerializer.Deserialize<List<CegjelzoResponse>>(first.CompanyData.GetRawText())!.Single();
        Assert.Equal("Minta Kft.", company.ShortName![0].Name);
        Assert.Equal(8, first.FinancialsData!.Value.GetArrayLength());
        Assert.False(first.Cache!.Hit);
        // The first search is a cache miss, a repeat is a hit, and forceRefresh skips the cache
        // once more.
        Assert.True((await _api.CegjelzoSearchAsync("12345678")).Data!.Cache!.Hit);
        Assert.False((await _api.CegjelzoSearchAsync("12345678", forceRefresh: true)).Data!.Cache!.Hit);

        var unknown = await _api.CegjelzoSearchAsync("87654321");
        Assert.False(unknown.Success);
        // A tax number missing from the data fails, and the message names that number.
        Assert.Contains("87654321", unknown.Message);
    }

    [Fact]
    public async Task AltmanZScoresComeFromTheStandInsFinancialTables()
    {
        _api.LoadDeviceToken("teszt");
        var data = (await _api.CegjelzoSearchAsync("12345678")).Data!;
        var vm = new AltmanZAnalysisViewModel();
        // LoadFromApiAsync resolves the client through App.Current, which needs WPF: the tables are
        // handed over as it would parse them.
        typeof(AltmanZAnalysisViewModel).GetField("_financialsData", Private)!
            .SetValue(vm, JsonSerializer.Deserialize<List<FinancialDataTable>>(data.FinancialsData!.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));

        // Setting the year recomputes both scores from the injected tables.
        vm.SelectedYear = 2023;

        // Expected texts are formatted with N2 under the current culture, as the view model
        // formats them, so the test works under any decimal separator.
        Assert.Equal(3.024m.ToString("N2"), vm.ZDoublePrimeScoreText);
        Assert.Equal("Biztonságos zóna", vm.ZDoublePrimeRiskText);
        Assert.Equal(2.00105m.ToString("N2"), vm.ZPrimeScoreText);
        Assert.Equal("Szürke zóna", vm.ZPrimeRiskText);
    }

    [Fact]
    public async Task SupportTicketWithAttachmentIsListedAnsweredAndDownloadedByteForByte()
    {
        _api.LoadDeviceToken("teszt");
        // 3000 bytes of i*7 wrapped to a byte, so a byte-for-byte comparison catches truncation or
        // re-encoding.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        // The name has an accented letter, a space and parentheses; it comes back as naplo_1.bin.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "napló (1).bin");
        File.WriteAllBytes(file, bytes);
        // CreateSupportItemAsync reads the version from typeof(App), which needs WPF: the ticket is
        // created through the client call under it.
        await _api.CreateSupportItemAsync(new() { Type = "bug", Subject = "Hibás export", Metadata = new { hardware_id = "hw-1" } },
            [new() { FileName = "elso.bin", Content = [1, 2] }]);
        // The search text matches the ticket's subject, so exactly one item is expected.
        var vm = new SupportCenterViewModel(_api) { SearchText = "export" };

        await vm.LoadSupportItemsAsync();
        var item = Assert.Single(vm.SupportItems);
        // The device id is read from the hardware_id in the ticket's metadata.
        Assert.Equal(("Hibás export", "hw-1"), (item.Subject, item.DeviceId));

        vm.SelectedSupportItem = item;
        vm.NewMessageText = "Még egy részlet";
        vm.AddMessageAttachments([file]);
        await vm.SendMessageAsync();
        // No dialog message means the reply was sent without an error being reported.
        Assert.Empty(Dialogs.Messages);

        var message = (await _api.GetSupportItemAsync(item.Id)).Data.GetProperty("messages")[0];
        Assert.Equal("Még egy részlet", message.GetProperty("message").GetString());
        var download = await _api.DownloadSupportAttachmentAsync(message.GetProperty("attachments")[0].GetProperty("id").GetInt32());
        Assert.Equal("naplo_1.bin", download.FileName);
        Assert.Equal(bytes, download.Content);
        // Filtering by type idea finds nothing, because the only ticket is a bug.
        Assert.Empty((await _api.GetSupportItemsAsync(type: "idea")).Data.EnumerateArray());
    }

    [Fact]
    public async Task DatabaseInfoLoadsTheServersUsageCounters()
    {
        _api.LoadDeviceToken("teszt");
        // Two identical searches, yet the Cégjelző count below is 1, so the repeat served from
        // cache is not counted.
        await _api.CegjelzoSearchAsync("12345678");
        await _api.CegjelzoSearchAsync("12345678");
        var chat = await _api.ChatAsync([RenbeToChatMessage.User("Szia")], "r", null);
        // LoadSnapshotAsync reads the version from typeof(App), which needs WPF: the company file
        // and usage parts under it are called directly.
        var load = typeof(DatabaseInfoService).GetMethod("LoadSubscriptionAllocationsAsync", Private)!;
        var allocations = await (Task<List<DatabaseInfoSubscriptionAllocationItem>>)load.Invoke(new DatabaseInfoService(_api), null)!;
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(SampleCompany.CreateImported());
        var tables = (List<DatabaseInfoTableStatisticItem>)typeof(DatabaseInfoService).GetMethod("LoadTableStatistics", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [connection])!;

        Assert.Equal(1, allocations.Single(a => a.Source == "Cégjelző").Used);
        // The OpenAI count equals the tokens the chat reply reports.
        Assert.Equal(chat!.Data!.Usage!.TotalTokens, allocations.Single(a => a.Source == "OpenAI").Used);
        // Row counts of the imported sample AuditXML: 43 item rows and 22 document rows.
        Assert.Equal(43, tables.Single(t => t.TableName == "auditxml_tetelek").RowCount);
        Assert.Equal(22, tables.Single(t => t.TableName == "auditxml_bizonylatok").RowCount);
    }
}
