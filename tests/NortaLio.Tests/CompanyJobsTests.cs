/*
 * Tests the company and Excel jobs: creating, listing, editing, opening and deleting companies;
 * schema migrations; exporting AuditXML to Excel; importing an Excel sheet into a table and
 * managing that table; and copying sheets between workbooks. The shared AppSettings singleton is
 * pointed at a fresh temporary folder while each test runs and restored afterwards, so the
 * registry and company files land there. The collection attribute keeps these tests from running
 * in parallel with other tests that change AppSettings. Most checks query the company database
 * directly through Query.
 */
using System.ComponentModel;
using System.Data;
using System.Reflection;
using ClosedXML.Excel;

namespace NortaLio.Tests;

/// <summary>Cégek kezelése, AuditXML → Excel, Excel importálás, importált táblák, Excel munkalap másoló.</summary>
[Collection(nameof(AppSettings))]
public class CompanyJobsTests : CompanyTest
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cegek").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the folder as it was
    /// before the redirect.
    /// </summary>
    private readonly string _folderBefore = AppSettings.Instance.DuckDbDirectory;

    public CompanyJobsTests() => AppSettings.Instance.DuckDbDirectory = _dir;

    /// <summary>
    /// Restores the folder before the base cleanup, so later tests see the original setting.
    /// </summary>
    public override void Dispose()
    {
        AppSettings.Instance.DuckDbDirectory = _folderBefore;
        base.Dispose();
    }

    /// <summary>
    /// Returns each result row as an object array, in the query's order.
    /// </summary>
    private static List<object?[]> Query(string db, string sql) => [.. SampleCompany.Query(db, sql).Rows.Cast<DataRow>().Select(r => r.ItemArray)];

    [Fact]
    public async Task CompaniesAreCreatedListedEditedOpenedAndDeleted()
    {
        var db = new DuckDbDatabaseService();
        var vm = new CompanyManagementViewModel(db);
        bool opened = false, tabsClosed = false;
        vm.CompanyOpenedSuccessfully += (_, _) => opened = true;
        vm.CloseTabsAfterClosingCompany += (_, _) => tabsClosed = true;

        // NewCompanyAsync and EditCompanyAsync take DbInfo from CompanyEditDialog (WPF): their service and registry calls.
        var path = Path.Combine(_dir, "ceg.awdb");
        // Creates and registers the company directly, without going through NewCompanyAsync.
        var info = new DbInfo { Cegnev = "Minta Kft.", Adoszam = "12345678-2-42", CegEv = "2024" };
        Assert.True(db.CreateDatabase(path, info, out var error), error);
        RegistryDbService.RegisterDatabase(path, info.Cegnev, info.Adoszam, info.CegEv);
        // A second create on an existing file fails and names the path in its message.
        Assert.False(db.CreateDatabase(path, info, out error));
        Assert.Equal($"Az adatbázis fájl már létezik: {path}", error);
        // Opening with no selected company only shows the prompt and opens nothing.
        await vm.OpenCompanyCommand.ExecuteAsync(null);
        Assert.Equal(["Kérem válasszon ki egy céget a megnyitáshoz!"], Dialogs.Messages);

        info.Cegnev = "Minta Zrt.";
        info.Szekhely = "1111 Budapest, Fő utca 1";
        Assert.True(db.UpdateDatabaseInfo(path, info, out error), error);
        // Registering the same path again updates its listed name instead of adding a second
        // entry.
        RegistryDbService.RegisterDatabase(path, info.Cegnev, info.Adoszam, info.CegEv);
        await vm.LoadCompaniesCommand.ExecuteAsync(null);
        Assert.Equal(["Minta Zrt."], vm.Companies.Select(c => c.DbInfo!.Cegnev));

        vm.SelectedCompany = vm.Companies[0];
        (string?, string?) atOpen = default;   // what MainWindow's HasOpenCompany handler hands the statistics and the MNB sync
        // Records the open path and year at the moment HasOpenCompany changes, so the test proves
        // both are already set when that notification fires.
        PropertyChangedEventHandler seen = (_, e) => atOpen = e.PropertyName == nameof(AppSettings.HasOpenCompany) ? (AppSettings.Instance.OpenCompanyFilePath, AppSettings.Instance.OpenCompanyInfo?.CegEv) : atOpen;
        AppSettings.Instance.PropertyChanged += seen;
        await vm.OpenCompanyCommand.ExecuteAsync(null);
        // The handler is detached because AppSettings is shared across the test run.
        AppSettings.Instance.PropertyChanged -= seen;
        Assert.Equal((path, "2024"), atOpen);
        Assert.True(opened);
        Assert.Equal(path, AppSettings.Instance.OpenCompanyFilePath);
        Assert.Equal("1111 Budapest, Fő utca 1", AppSettings.Instance.OpenCompanyInfo!.Szekhely);
        Assert.Equal("A(z) 'Minta Zrt.' cég sikeresen megnyitva!", Dialogs.Messages[^1]);

        vm.SelectedCompany = vm.Companies[0];
        // Deleting the open company raises CloseTabsAfterClosingCompany, closes the company,
        // removes the file and unregisters it.
        await vm.DeleteCompanyCommand.ExecuteAsync(null);
        Assert.True(tabsClosed);
        Assert.False(AppSettings.Instance.HasOpenCompany);
        Assert.False(File.Exists(path));
        Assert.Empty(vm.Companies);
        Assert.Empty(RegistryDbService.GetRegisteredDatabases());

        // A listed company whose file was removed since is still taken off the list.
        Assert.True(db.CreateDatabase(path, info, out error), error);
        // The company is listed first, then its file is removed by hand before the delete.
        RegistryDbService.RegisterDatabase(path, info.Cegnev, info.Adoszam, info.CegEv);
        await vm.LoadCompaniesCommand.ExecuteAsync(null);
        File.Delete(path);
        vm.SelectedCompany = vm.Companies[0];
        await vm.DeleteCompanyCommand.ExecuteAsync(null);
        Assert.Empty(vm.Companies);
        Assert.Equal("A cég sikeresen törölve!", Dialogs.Messages[^1]);
    }

    [Fact]
    public void MigrationsRunAgainOverAnExistingSchemaWhenTheVersionIsLost()
    {
        // An imported sample company whose version is cleared below, to force the migrations to
        // run again.
        var path = SampleCompany.CreateImported();
        SampleCompany.Exec(path, "UPDATE db_info SET verzio = NULL");
        // Opening a connection reruns the migrations; the version returns to "1.0" and all 43
        // entries are kept.
        new DuckDbDatabaseService().OpenConnection(path).Dispose();
        Assert.Equal<object?>(["1.0", 43L], Query(path, "SELECT verzio, (SELECT count(*) FROM auditxml_tetelek) FROM db_info").Single());

        RegistryDbService.InitializeRegistry();
        // The registry file lives in the redirected folder, so it can be queried like a company
        // database.
        var registry = Path.Combine(_dir, "registry.awdb");
        SampleCompany.Exec(registry, "DELETE FROM registry_version");
        RegistryDbService.RegisterDatabase(path, "Minta", "1", "2024");
        // After its version rows are deleted, registering a company writes back exactly one "1.0"
        // row.
        Assert.Equal("1.0", Query(registry, "SELECT string_agg(version) FROM registry_version").Single()[0]);
    }

    [Fact]
    public void AuditXmlExportWritesTheImportedDataIntoSheets()
    {
        var path = SampleCompany.Open();
        // Both export settings are saved here and restored in the finally block, because
        // AppSettings is shared.
        var (rowsBefore, headerBefore) = (AppSettings.Instance.ExcelExportMaxRowsPerSheet, AppSettings.Instance.ExcelExportIncludeHeader);
        var xlsx = Path.Combine(_dir, "export.xlsx");
        try
        {
            // 20 rows per sheet splits the full entry list across three numbered "Tételek
            // (teljes)" sheets.
            AppSettings.Instance.ExcelExportMaxRowsPerSheet = 20;
            AppSettings.Instance.ExcelExportIncludeHeader = false;
            var vm = new AuditXmlExportViewModel();
            vm.SelectAllCommand.Execute(null);
            // ExportToExcel asks for the file in a SaveFileDialog (WPF): the export it runs after that.
            typeof(AuditXmlExportViewModel).GetMethod("PerformExport", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, [xlsx]);
        }
        finally
        {
            AppSettings.Instance.ExcelExportMaxRowsPerSheet = rowsBefore;
            AppSettings.Instance.ExcelExportIncludeHeader = headerBefore;
        }

        using var wb = new XLWorkbook(xlsx);
        Assert.Equal(["Tételek (teljes)", "Tételek (teljes) 2", "Tételek (teljes) 3", "Adatminőség", "Naplók", "Időszakok", "Számlaszámok", "Partnerek", "Rögzítők"],
            wb.Worksheets.Select(w => w.Name));
        // Column 3 holds tetid and column 19 osszeg; the rows are gathered from all three sheets
        // and sorted by tetid before comparing.
        var tetelek = wb.Worksheets.Take(3).SelectMany(w => w.RowsUsed().Skip(1)).Select(r => (r.Cell(3).GetValue<long>(), r.Cell(19).GetValue<decimal>()));
        Assert.Equal(Query(path, "SELECT tetid, osszeg FROM v_auditxml_teljes ORDER BY tetid").Select(r => (Convert.ToInt64(r[0]), (decimal)r[1]!)), tetelek.OrderBy(t => t.Item1));
        // Column 2 of each lookup sheet must match that table's names ordered by kod, with a null
        // name written as an empty cell.
        foreach (var (sheet, table) in new[] { ("Naplók", "naplok"), ("Időszakok", "idoszakok"), ("Számlaszámok", "szamlaszamok"), ("Partnerek", "partnerek"), ("Rögzítők", "rogzitok") })
            Assert.Equal(Query(path, $"SELECT nev FROM auditxml_{table} ORDER BY kod").Select(r => r[0]?.ToString() ?? ""),
                wb.Worksheet(sheet).RowsUsed().Skip(1).Select(r => r.Cell(2).GetString()));
        // The data quality sheet shows the company name in the cell right of "Név:".
        Assert.Equal("Tiszavirág Kereskedelmi Kft.", wb.Worksheet("Adatminőség").Search("Név:").First().CellRight().GetString());
    }

    /// <summary>An .xlsx of three partners imported through ExcelImportViewModel as the view drives it.</summary>
    private async Task<(string Db, ExcelImportViewModel Vm)> ImportPartners(string amountType = "DECIMAL(18,2)")
    {
        // The sheet has a header row, two valid rows, a blank row and a row whose amount is "abc";
        // the blank row is not imported.
        var db = SampleCompany.CreateEmpty();
        var xlsx = Path.Combine(_dir, "Partnerek 2024.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Lista");
            ws.Cell(1, 1).InsertData(new[]
            {
                new object[] { "Kód", "Név", "Egyenleg (Ft)", "Utolsó számla" },
                new object[] { "101", "Alfa Kft.", "1500,50", "2024-01-31" },
                new object[] { "102", "Béta Bt.", "-20", "2024.02.15" },
                new object[] { "", "", "", "" },
                new object[] { "103", "Gamma Zrt.", "abc", "2024-12-31" },
            });
            wb.SaveAs(xlsx);
        }
        var vm = new ExcelImportViewModel { ConnectionString = db, FilePath = xlsx };
        await vm.LoadPreviewCommand.ExecuteAsync(null);
        // An empty table name keeps the import command disabled.
        vm.TableName = "";
        Assert.False(vm.ImportCommand.CanExecute(null));
        // The name is derived from the file name; the later queries show it as
        // import_partnerek_2024.
        vm.TableName = ExcelImportService.SuggestTableName(xlsx);
        vm.Description = "Partnerlista";
        // With the default DECIMAL(18,2) the "abc" amount makes the import fail; passing VARCHAR
        // lets all three rows through.
        vm.Columns[2].SelectedType = amountType;
        vm.SetPrimaryKey(vm.Columns[0]);
        await vm.ImportCommand.ExecuteAsync(null);
        return (db, vm);
    }

    [Fact]
    public async Task ExcelImportCreatesTheTableWithTheChosenTypesAndRecordsIt()
    {
        var (db, vm) = await ImportPartners("VARCHAR");

        // The date column is detected as DATE even though one value is written with dots.
        Assert.Equal(["INTEGER", "VARCHAR", "VARCHAR", "DATE"], vm.Columns.Select(c => c.SelectedType));
        // 36301234567 exceeds the 32-bit integer range (2,147,483,647), so the column becomes
        // BIGINT.
        Assert.Equal("BIGINT", ExcelImportService.DetectColumnType(["101", "36301234567"]));
        // A comma is read as the decimal sign. Five decimal places (0,12345) widen the type from
        // DECIMAL(18,2) to DECIMAL(38,10).
        Assert.Equal(["DECIMAL(18,2)", "DECIMAL(38,10)"], new[] { new[] { "1500,50", "-20" }, new[] { "1500,50", "0,12345" } }.Select(ExcelImportService.DetectColumnType));
        Assert.True(vm.ImportSuccess, vm.StatusMessage);
        Assert.Equal(3, vm.ImportedRows);
        // The amount is stored as its original text, "1500,50", because the column was set to
        // VARCHAR.
        Assert.Equal<object?>([101, "Alfa Kft.", "1500,50", "2024-01-31"], Query(db, "SELECT kod, nev, egyenleg_ft, CAST(utolso_szamla AS VARCHAR) FROM import_partnerek_2024 ORDER BY kod").First());
        Assert.Equal(["kod:INTEGER", "nev:VARCHAR", "egyenleg_ft:VARCHAR", "utolso_szamla:DATE"],
            Query(db, "SELECT column_name || ':' || data_type FROM information_schema.columns WHERE table_name = 'import_partnerek_2024' ORDER BY ordinal_position").Select(r => r[0]));
        Assert.Equal<object?>(["Partnerek 2024.xlsx", "import_partnerek_2024", "Partnerlista", "kod", 3], Query(db, "SELECT fajlnev, tabla_nev, leiras, pk_oszlop, sorok_szama FROM import_files").Single());
        Assert.Equal(["0 Kód kod INTEGER True", "1 Név nev VARCHAR False", "2 Egyenleg (Ft) egyenleg_ft VARCHAR False", "3 Utolsó számla utolso_szamla DATE False"],
            Query(db, "SELECT oszlop_sorszam, excel_oszlop_nev, db_oszlop_nev, adattipus, is_pk FROM import_file_columns ORDER BY oszlop_sorszam").Select(r => string.Join(" ", r)));
    }

    [Fact]
    public async Task AFailedExcelImportLeavesTheTableEmptyAndRecordsNothing()
    {
        var (db, vm) = await ImportPartners();

        // The table is created but left empty, and no import_files record is written.
        Assert.False(vm.ImportSuccess);
        Assert.StartsWith("Hiba az importálás során:", vm.StatusMessage);
        Assert.Equal(0L, Query(db, "SELECT count(*) FROM import_partnerek_2024").Single()[0]);
        Assert.Equal(0L, Query(db, "SELECT count(*) FROM import_files").Single()[0]);
    }

    [Fact]
    public async Task ImportedTablesAreListedPreviewedDescribedAndDeleted()
    {
        var (db, _) = await ImportPartners("VARCHAR");
        var vm = new ImportedTablesManagerViewModel(db);
        await vm.LoadAsync();
        Assert.Equal(["Partnerlista"], vm.Files.Select(f => f.DisplayName));

        await vm.SelectFileAsync(vm.Files[0]);
        // The status shows the table name with its 4 columns and 3 rows.
        Assert.Equal("import_partnerek_2024: 4 oszlop, 3 sor", vm.StatusMessage);
        Assert.Equal(["kod", "nev", "egyenleg_ft", "utolso_szamla"], vm.Columns.Select(c => c.DbOszlopNev));
        Assert.Equal(["Alfa Kft.", "Béta Bt.", "Gamma Zrt."], vm.PreviewData!.Rows.Cast<DataRow>().Select(r => r["nev"]));

        // The saved description replaces the display name once the list is reloaded.
        vm.EditDescription = "Vevők 2024";
        await vm.SaveDescriptionCommand.ExecuteAsync(null);
        await vm.LoadAsync();
        Assert.Equal(["Vevők 2024"], vm.Files.Select(f => f.DisplayName));

        vm.SelectedFile = vm.Files[0];
        // Deleting drops the table along with its import_files and import_file_columns rows.
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.Equal("Tábla sikeresen törölve.", vm.StatusMessage);
        Assert.Empty(vm.Files);
        Assert.Equal<object?>([0L, 0L, 0L], Query(db, """
            SELECT (SELECT count(*) FROM information_schema.tables WHERE table_name = 'import_partnerek_2024'),
                   (SELECT count(*) FROM import_files), (SELECT count(*) FROM import_file_columns)
            """).Single());
    }

    [Fact]
    public async Task SheetCopierCopiesTheChosenSheetsIntoEachTarget()
    {
        // The second target sits in a subfolder that does not exist yet.
        string source = Path.Combine(_dir, "forras.xlsx"), existing = Path.Combine(_dir, "cel1.xlsx"), fresh = Path.Combine(_dir, "uj", "cel2.xlsx");
        using (var wb = new XLWorkbook())
        {
            foreach (var name in new[] { "Mérleg", "Eredmény", "Jegyzet" }) wb.AddWorksheet(name).Cell("A1").Value = $"{name} forrás";
            wb.SaveAs(source);
        }
        using (var wb = new XLWorkbook())
        {
            // The existing target has a sheet of its own and an older "Mérleg" sheet that the copy
            // replaces.
            wb.AddWorksheet("Saját").Cell("A1").Value = "marad";
            wb.AddWorksheet("Mérleg").Cell("A1").Value = "régi";
            wb.SaveAs(existing);
        }
        var vm = new ExcelSheetCopierViewModel { SourceFilePath = source };
        // Only "Mérleg" and "Eredmény" remain selected for copying.
        vm.AvailableSheets.Single(s => s.SheetName == "Jegyzet").IsSelected = false;
        vm.TargetFiles.Add(existing);
        vm.TargetFiles.Add(fresh);
        Assert.True(vm.CanStartCopy);

        await vm.RunCopyAsync();

        Assert.True(vm.IsDone);
        Assert.Contains("Sikeres: 2 db, Hibás: 0 db", vm.ProgressLog);
        // The existing file keeps "Saját", gets the new "Mérleg" content in the same position and
        // gains "Eredmény" at the end. The new file holds just the two copied sheets, in source
        // order.
        foreach (var (file, sheets) in new[] { (existing, new[] { "Saját", "Mérleg", "Eredmény" }), (fresh, new[] { "Mérleg", "Eredmény" }) })
        {
            using var wb = new XLWorkbook(file);
            Assert.Equal(sheets, wb.Worksheets.Select(w => w.Name));
            Assert.Equal(sheets.Select(s => s == "Saját" ? "marad" : $"{s} forrás"), wb.Worksheets.Select(w => w.Cell("A1").GetString()));
        }
    }
}
