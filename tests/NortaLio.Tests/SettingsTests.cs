/*
 * Tests the about view, the changelog view and settings persistence, with a module initializer
 * that points HOME and XDG_CONFIG_HOME at a per-process temp folder before any test runs, so the
 * settings file and database registry land there. The changelog tests run the load command and
 * then poll through Until, since the view model's flags may be set after the command returns. The
 * settings test saves, reloads and compares JSON serializations. The registry test switches
 * AppSettings.Instance.DuckDbDirectory and restores it in finally, which is why the class joins
 * the AppSettings collection, whose members xUnit does not run in parallel.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NortaLio.Tests;

internal static class TestHome
{
    /// <summary>
    /// Created once per test process on first read; Redirect reads it first, so every test sees the
    /// same folder.
    /// </summary>
    public static string Folder { get; } = Directory.CreateTempSubdirectory("nortalio-home").FullName;

    /// <summary>SettingsFileService writes under ApplicationData (XDG_CONFIG_HOME) and HOME; both go to a temp folder for the test process.</summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        Environment.SetEnvironmentVariable("HOME", Folder);
        // CreateDirectory makes the .config folder if needed and returns it, so the variable
        // points at a path that exists.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, ".config")).FullName);
    }
}

/// <summary>Változásnapló, Névjegy and Beállítások.</summary>
[Collection(nameof(AppSettings))]
public class SettingsTests
{
    /// <summary>
    /// Polls done every 10 ms for at most 500 rounds, about 5 seconds, and returns silently on
    /// timeout, leaving the asserts that follow to fail.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
    }

    [Fact]
    public void AboutShowsTheProgramVersionAndTheRuntime()
    {
        var vm = new NortaLio.Views.AboutViewModel();

        Assert.Equal("v" + typeof(NortaLio.Views.AboutViewModel).Assembly.GetName().Version!.ToString(3), vm.AppVersion);
        Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, vm.DotNetVersion);
    }

    [Fact]
    public async Task ChangelogShowsTheShippedReleaseOfThisVersionByCategory()
    {
        // The default ChangelogService reads the changelog shipped with the build, and the
        // expectations below depend on that content.
        var vm = new ChangelogViewModel(new ChangelogService());
        await vm.LoadCommand.ExecuteAsync(null);
        await Until(() => vm.HasEntries || vm.HasError);

        Assert.Equal(typeof(ChangelogService).Assembly.GetName().Version!.ToString(3), vm.SelectedRelease!.Version);
        Assert.Equal("1.0.0 • major", vm.SelectedReleaseMeta);
        Assert.Equal(3, vm.VisibleEntries.Count);
        // Groups come in this order, each with its icon, and the second group holds two of the
        // three visible entries.
        Assert.Equal(["documentation", "feature"], vm.CategoryGroups.Select(g => g.Category));
        Assert.Equal(["📚", "✨"], vm.CategoryGroups.Select(g => g.Icon));
        Assert.Equal(2, vm.CategoryGroups[1].Entries.Count);
    }

    [Fact]
    public async Task ChangelogReportsAMissingIndexAndAMissingReleaseFile()
    {
        // An empty temp folder has no changelog-index.json, so the first load reports the missing
        // index.
        var dir = Directory.CreateTempSubdirectory("changelog").FullName;
        var vm = new ChangelogViewModel(new ChangelogService(dir));
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Equal("Nem található changelog adat a kimeneti könyvtárban.", vm.ErrorMessage);

        // The index names a release whose detail file is absent: the release is still selected by
        // title, but no category groups are built.
        File.WriteAllText(Path.Combine(dir, "changelog-index.json"), """{ "entries": [ { "file": "changelog-0.9.0.json", "version": "0.9.0" } ] }""");
        await vm.LoadCommand.ExecuteAsync(null);
        await Until(() => vm.HasError);

        Assert.Equal("A kiválasztott verzió részletes changelog fájlja nem található.", vm.ErrorMessage);
        Assert.Equal("0.9.0", vm.SelectedReleaseTitle);
        Assert.Empty(vm.CategoryGroups);
    }

    [Fact]
    public void SettingsSavedToTheFileLoadBackEqual()
    {
        // Guards that the module initializer redirected the settings path before anything is
        // saved.
        Assert.StartsWith(TestHome.Folder, SettingsFileService.CurrentSettingsFilePath);
        var saved = SettingsFileService.LoadSettings();
        saved.DuckDbDirectory = Path.Combine(TestHome.Folder, "cegek");
        saved.MnbSyncFromDate = new DateTime(2023, 12, 1);
        saved.ExcelExportMaxRowsPerSheet = 5000;
        saved.DashboardTileSettings.Add(new DashboardTileSetting { Key = "fx", IsVisible = false, Order = 3 });
        saved.LastSuccessfulServerCheckUtc = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        SettingsFileService.SaveSettings(saved);

        var loaded = SettingsFileService.LoadSettings();

        // Comparing the serialized JSON covers every serialized property, including the added
        // tile; the timestamp is also compared directly.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        Assert.Equal(saved.LastSuccessfulServerCheckUtc, loaded.LastSuccessfulServerCheckUtc);
    }

    [Fact]
    public void TheRegistryFollowsTheDuckDbFolder()
    {
        // Kept so finally can restore the shared singleton for the other tests in the collection.
        var before = AppSettings.Instance.DuckDbDirectory;
        string a = Directory.CreateTempSubdirectory("dbA").FullName, b = Directory.CreateTempSubdirectory("dbB").FullName;
        try
        {
            foreach (var (dir, file) in new[] { (a, "a.awdb"), (b, "b.awdb") })
            {
                AppSettings.Instance.DuckDbDirectory = dir;
                File.WriteAllText(Path.Combine(dir, file), "");
                // Each database is registered while its own folder is the current one.
                RegistryDbService.RegisterDatabase(Path.Combine(dir, file), "Teszt Kft.", "12345678-2-42", "2024");
            }
            // With b current only b's entry is listed; switching back to a exposes only a's path.
            Assert.Equal(["b.awdb"], RegistryDbService.GetRegisteredDatabases().Select(e => e.FileName));
            AppSettings.Instance.DuckDbDirectory = a;
            Assert.Equal(Path.Combine(a, "a.awdb"), RegistryDbService.GetRegisteredDatabasePaths().Single());
        }
        finally { AppSettings.Instance.DuckDbDirectory = before; }
    }
}
