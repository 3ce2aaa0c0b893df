/*
 * Checks the ledger reports against the sample AuditXML. Entries is rebuilt straight from the XML,
 * and most expected figures are derived from it rather than written out. The tests cover the
 * general-ledger statement with summary levels, partner turnover with its account-pattern sources,
 * the counter-account pivot with journal filtering, the monthly balance movement with its anomaly
 * threshold, and the life of a saved query result. Most view models here take no path, so each
 * test first calls SampleCompany.Open.
 */
using System.Data;
using System.Xml.Linq;

namespace NortaLio.Tests;

/// <summary>Főkönyvi kivonat, összesítő szintek, számla paraméterek, ellenszámla / partner forgalom, egyenlegmozgás, mentett eredmények.</summary>
[Collection(nameof(AppSettings))]
public sealed class LedgerTests : CompanyTest
{
    /// <summary>The sample's entries as the import books them: accounts by TKod, with the document's number and date.</summary>
    internal static readonly (string Bizszam, DateTime Datum, DateTime Telj, string T, string K, decimal Osszeg, string Partner)[] Entries = LoadEntries();

    /// <summary>
    /// The method builds two lookups. One maps Kod to TKod, falling back to Kod when TKod is
    /// missing or empty; the other maps BizID to the voucher's number and date. Each FkTetelek item
    /// then becomes a tuple with both accounts translated, its voucher's number and date, its
    /// TeljDatum, its amount, and its partner or "". An item that names an unknown account or BizID
    /// throws KeyNotFoundException.
    /// </summary>
    private static (string, DateTime, DateTime, string, string, decimal, string)[] LoadEntries()
    {
        var root = XDocument.Load(SampleCompany.XmlPath).Root!;
        var tkod = root.Element("Szamlaszamok")!.Elements().ToDictionary(s => (string)s.Element("Kod")!,
            s => (string?)s.Element("TKod") is { Length: > 0 } t ? t : (string)s.Element("Kod")!);
        var biz = root.Element("FkBizonylatok")!.Elements().ToDictionary(b => (string)b.Element("BizID")!,
            b => ((string)b.Element("BizSzam")!, (DateTime)b.Element("Datum")!));
        return [.. root.Element("FkTetelek")!.Elements().Select(t => (biz[(string)t.Element("BizID")!].Item1, biz[(string)t.Element("BizID")!].Item2, (DateTime)t.Element("TeljDatum")!,
            tkod[(string)t.Element("Tartozik")!], tkod[(string)t.Element("Kovetel")!], (decimal)t.Element("Osszeg")!, (string?)t.Element("Partner") ?? ""))];
    }

    [Fact]
    public async Task StatementSumsEachAccountAndTheSummaryLevelsTheEditorWrote()
    {
        var path = SampleCompany.Open();
        // The summary levels are inserted with a null sorrend. This puts level "3" above the 3xx
        // accounts and level "45" above 454 and 455.
        foreach (var (kod, nev) in new[] { ("3", "Követelések, pénzeszközök"), ("45", "Szállítók") })
            SampleCompany.Exec(path, "INSERT INTO auditxml_osszesito_szintek (szamlaszam, nev, sorrend) VALUES (?, ?, ?)", kod, nev, DBNull.Value);

        var vm = new GeneralLedgerStatementViewModel(new DuckDbDatabaseService());
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Empty(Dialogs.Messages);
        // The statement has 23 account rows plus the two inserted levels.
        Assert.Equal(23 + 2, vm.Statements.Count);
        foreach (var s in vm.Statements)
        {
            // A row of Tipus "O" is a summary level and totals every account whose code starts
            // with its Tkod; for example, "45" covers 454 and 455. Any other row matches its own
            // account only.
            bool On(string account) => s.Tipus == "O" ? account.StartsWith(s.Tkod, StringComparison.Ordinal) : account == s.Tkod;
            Assert.Equal((Entries.Where(e => On(e.T)).Sum(e => e.Osszeg), Entries.Where(e => On(e.K)).Sum(e => e.Osszeg)), (s.Tartozik, s.Kovetel));
            Assert.Equal(s.Tartozik - s.Kovetel, s.Egyenleg);
        }
        // Codes sort as strings, so each level comes directly before the accounts it covers.
        Assert.Equal(["3", "311", "312", "381", "384", "385", "45", "454", "455"], vm.Statements.SkipWhile(s => s.Tkod != "3").Take(9).Select(s => s.Tkod));
        Assert.Equal(("O", "Szállítók"), (vm.Statements.Single(s => s.Tkod == "45").Tipus, vm.Statements.Single(s => s.Tkod == "45").Nev));
        // Each entry debits exactly one account, so the debit total is the sum of all amounts,
        // formatted N0. The total balance is "0" because every entry debits and credits the same
        // amount.
        Assert.Equal(Entries.Sum(e => e.Osszeg).ToString("N0"), vm.OsszTartozik);
        Assert.Equal("0", vm.OsszEgyenleg);
        // The monthly balance goes by delivery date (Telj), not document date. For level 45 in
        // month 12 it is the debits minus the credits of the entries whose accounts start with 45.
        Assert.Equal(Entries.Where(e => e.Telj.Month == 12).Sum(e => (e.T.StartsWith("45") ? e.Osszeg : 0) - (e.K.StartsWith("45") ? e.Osszeg : 0)),
            vm.Statements.Single(s => s.Tkod == "45").GetMonthlyBalance(12));
    }

    /// <summary>Turnover of the sample entries dated in 2024 on the accounts the patterns match, per account and partner.</summary>
    private static IEnumerable<(string, string, decimal, decimal)> PartnerTurnover(Func<string, bool> account) =>
        Entries.Where(e => e.Datum.Year == 2024)
            .SelectMany(e => new[] { (A: e.T, e.Partner, T: e.Osszeg, K: 0m), (A: e.K, e.Partner, T: 0m, K: e.Osszeg) })
            .Where(x => account(x.A)).GroupBy(x => (x.A, x.Partner))
            .Select(g => (g.Key.A, g.Key.Partner, g.Sum(x => x.T), g.Sum(x => x.K))).Order();

    /// <summary>
    /// Projects the view-model rows to the same tuple shape and the same order as PartnerTurnover.
    /// </summary>
    private static IEnumerable<(string, string, decimal, decimal)> Rows(CustomerSupplierTurnoverViewModel vm) =>
        vm.Rows.Select(r => (r.Szamlaszam, r.PartnerKod, r.TartozikForgalom, r.KovetelForgalom)).Order();

    [Fact]
    public async Task PartnerTurnoverListsCustomerAndSupplierAccountsOfThePeriod()
    {
        SampleCompany.Open();
        var vm = new CustomerSupplierTurnoverViewModel();
        await vm.InitializeCommand.ExecuteAsync(null);

        // InitializeCommand sets the period to the whole company year before loading.
        Assert.Equal((new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)), (vm.DateFrom, vm.DateTo));
        // The sample's stored parameters give customer and supplier patterns that cover accounts
        // starting with 31 and 45.
        Assert.Equal(PartnerTurnover(a => a[..2] is "31" or "45"), Rows(vm));
        Assert.Equal("AuditXML paraméterek (vevő + szállító)", vm.AccountPatternSourceText);
        Assert.Equal("Dunamenti Építő Zrt.", vm.Rows.First(r => r.PartnerKod == "V001").PartnerNev);
        Assert.Equal("8", vm.PartnerCountText);
    }

    [Fact]
    public async Task PartnerTurnoverReadsTheAccountParametersTheEditorWrote()
    {
        var path = SampleCompany.Open();
        SampleCompany.Exec(path, "DELETE FROM auditxml_parameterek_szamlaszamok");
        // The table stores patterns with % where the editor shows *.
        foreach (var (tipus, szamla) in new[] { ("vevo", "311*"), ("szallito", "455*") })
            SampleCompany.Exec(path, "INSERT INTO auditxml_parameterek_szamlaszamok (tipus, szamlaszam) VALUES (?, ?)", tipus, szamla.Replace("*", "%"));
        // The period is set directly, so LoadDataCommand can run without InitializeCommand.
        var vm = new CustomerSupplierTurnoverViewModel { DateFrom = new(2024, 1, 1), DateTo = new(2024, 12, 31) };

        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Equal(PartnerTurnover(a => a is "311" or "455"), Rows(vm));

        // The filter keeps only the supplier pattern, so only account 455 remains.
        vm.SelectedPartnerTypeFilter = "Csak szállítók";
        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Equal(PartnerTurnover(a => a == "455"), Rows(vm));

        // With the parameter table empty, the view model falls back to the patterns 44* and 45*,
        // as its source text reports.
        SampleCompany.Exec(path, "DELETE FROM auditxml_parameterek_szamlaszamok");
        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Equal("alapértelmezett minták (44*, 45*)", vm.AccountPatternSourceText);
        Assert.Equal(PartnerTurnover(a => a[..2] is "44" or "45"), Rows(vm));
    }

    [Fact]
    public async Task CounterAccountTurnoverPivotsAnAccountByCounterAccountAndJournal()
    {
        SampleCompany.Open();
        var vm = new CounterAccountTurnoverViewModel();
        await vm.InitializeAsync();
        Assert.Contains(new AccountSuggestion("385", "Devizaszámla EUR"), vm.AllAccounts);
        // The account number is given with spaces around it; the title assert below shows they are
        // trimmed.
        vm.SetFokonyviSzam(" 312 ");

        await vm.LoadDataCommand.ExecuteAsync(null);

        (string, string, decimal, decimal)[] rows =
            [("385", "Devizaszámla EUR", 0, 1793700), ("876", "Árfolyamveszteség", 0, 56700), ("931", "Exportértékesítés árbevétele", 1850400, 0), ("", "VÉGÖSSZEG", 1850400, 1850400)];
        Assert.Equal(rows, vm.ResultTable!.Rows.Cast<DataRow>().Select(r => ((string)r["szamla"], (string)r["nev"], (decimal)r["ossz_T"], (decimal)r["ossz_K"])));
        Assert.Equal(12, vm.ResultMonths.Count);
        // FCol(year, month) names a month column. The whole 931 debit falls into month 12.
        Assert.Equal(1850400m, vm.ResultTable.Rows[2][CounterAccountTurnoverViewModel.FCol(2024, 12)]);
        // The turnover text is debit plus credit, 1850400 × 2 = 3700800. The counter-account count
        // leaves out the total row.
        Assert.Equal(("312 – Külföldi vevők", "3", 3700800m.ToString("N0")), (vm.AccountTitle, vm.EllenszamlaCountText, vm.OsszForgalomText));

        // Without the Bank journal only 931 is left, so the 385 and 876 movements come from Bank
        // entries.
        vm.Naplok.Single(n => n.Nev == "Bank").IsSelected = false;
        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Equal(["931", ""], vm.ResultTable!.Rows.Cast<DataRow>().Select(r => (string)r["szamla"]));

        // With no journal selected, the query returns no rows and says so in its statistics.
        foreach (var naplo in vm.Naplok) naplo.IsSelected = false;
        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Contains("Nem található tétel", vm.QueryStatistics);
    }

    [Fact]
    public async Task BalanceMovementFlagsMonthsWhoseBalanceJumpReachesTheThreshold()
    {
        SampleCompany.Open();
        var vm = new BalanceMovementViewModel { AnomaliaKuszobInput = "100" };
        await vm.LoadDataCommand.ExecuteAsync(null);

        var dec = vm.Rows.Where(r => (r.Ev, r.Honap) == (2024, 12)).ToDictionary(r => r.Szamlaszam);
        // The closing balance is opening plus debit minus credit: 180000 + 4650000 − 35000 =
        // 4795000.
        Assert.Equal((180000m, 4650000m, 35000m, 4795000m, true), (dec["521"].Nyito, dec["521"].Tartozik, dec["521"].Kovetel, dec["521"].Zaro, dec["521"].IsAnomaly));
        Assert.True(dec["522"].IsAnomaly);
        Assert.False(dec["384"].IsAnomaly);
        // Twenty accounts give 34 account-month rows, 28 of which reach the threshold of 100.
        Assert.Equal(("20", 34, "28"), (vm.AnalyzedAccountsText, vm.Rows.Count, vm.AnomalyCountText));
        // Setting ShowOnlyAnomalies filters the loaded rows without a reload.
        vm.ShowOnlyAnomalies = true;
        Assert.Equal(28, vm.Rows.Count);

        // Input that is not a number shows the range message and leaves the previous rows in
        // place, still filtered to anomalies.
        vm.AnomaliaKuszobInput = "sok";
        await vm.LoadDataCommand.ExecuteAsync(null);
        Assert.Equal(["Az anomália küszöb értéke 1–1000 közé essen!"], Dialogs.Messages);
        Assert.Equal(28, vm.Rows.Count);
    }

    [Fact]
    public void SavedResultIsListedLoadedBackMarkedAndDeleted()
    {
        var path = SampleCompany.Open();
        var svc = new SavedQueryResultService();
        const string sql = "SELECT * FROM v_auditxml_teljes WHERE naplo_kod = 2";
        var data = SampleCompany.Query(path, sql);
        // The arguments after the path are the name, the description, the source, the SQL, null,
        // the table, the value column and the group column. The call returns the result's id.
        var id = svc.SaveQueryResult(path, "Szállítói számlák", "2024", DataSourceType.AuditXML, sql, null, data, "osszeg", "bizszam");

        var info = Assert.Single(svc.ListSavedQueryResults(path));
        // TotalValue is the sum of the value column. Journal 2 holds exactly the SZSZ documents,
        // so the sum equals their amounts.
        Assert.Equal((id, data.Rows.Count, Entries.Where(e => e.Bizszam.StartsWith("SZSZ")).Sum(e => e.Osszeg)), (info.Id, info.RowCount, info.TotalValue));
        var rows = svc.LoadQueryResult(path, id);
        Assert.Equal(data.AsEnumerable().Select(r => (r["tetid"], r["osszeg"], r["partner_nev"])).Order(), rows.AsEnumerable().Select(r => (r["tetid"], r["osszeg"], r["partner_nev"])).Order());
        Assert.Equal("SZSZ-2025-001", rows.Rows[0]["bizszam"]);
        Assert.Contains("tszamla_nev", svc.GetSavedQueryResultColumnNames(path, id));

        // Saving again under the same name returns the same id and replaces the stored rows and
        // the description.
        Assert.Equal(id, svc.SaveQueryResult(path, "Szállítói számlák", "csak december", DataSourceType.AuditXML, sql, null,
            SampleCompany.Query(path, sql + " AND biz_datum >= '2024-12-01'"), "osszeg", "bizszam"));
        // Dropping the documents dated before the cutoff removes exactly the November ones.
        Assert.Equal(Entries.Count(e => e.Bizszam.StartsWith("SZSZ") && e.Datum.Month != 11), svc.LoadQueryResult(path, id).Rows.Count);

        svc.UpdateFavoriteStatus(path, id, true);
        // The group column is set to null, and the tags are used by the search below.
        svc.UpdateQueryMetadata(path, id, "Év végi szállítók", "osszeg", null, "mus, cutoff");
        // The search matches tags without regard to case, so "CUTOFF" finds "mus, cutoff".
        info = Assert.Single(svc.ListSavedQueryResults(path, DataSourceType.AuditXML, favoritesOnly: true, searchText: "CUTOFF"));
        Assert.Equal(("Év végi szállítók", "mus, cutoff", null, true), (info.Description, info.Tags, info.GroupByColumnName, info.IsFavorite));
        Assert.Empty(svc.ListSavedQueryResults(path, searchText: "bank"));

        svc.DeleteQueryResult(path, id);
        Assert.Empty(svc.ListSavedQueryResults(path));
        // Loading an id that no longer exists throws.
        Assert.Throws<InvalidOperationException>(() => svc.LoadQueryResult(path, id));
    }
}
