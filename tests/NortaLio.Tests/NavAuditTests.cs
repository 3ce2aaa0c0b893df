/*
 * NavAuditCompany is an xUnit class fixture, built once for all NavAuditTests. It imports the
 * sample, stores a technical user, serves NAV data from a local server, and downloads the invoice
 * lists and then the invoice details for both directions. Cases makes a copy with the extra
 * documents of cases.sql only when a test first reads it. NavAuditTests runs the amount, timing,
 * partner, currency and invoice-gap comparisons through the view model and
 * NavAuditComparisonService. It covers both directions, both match keys and the company year.
 */
namespace NortaLio.Tests;

/// <summary>
/// The sample company with the NAV invoices of Data/NavAudit downloaded from the NAV stand-in (NavTests.Download),
/// lines by NavInvoiceDetailedDownloadService.
/// </summary>
public sealed class NavAuditCompany
{
    /// <summary>
    /// This initializer runs before the constructor body, so the downloads below write into the
    /// imported file.
    /// </summary>
    public string Path { get; } = SampleCompany.CreateImported();

    /// <summary>A copy with the documents and vouchers of Data/NavAudit/cases.sql.</summary>
    public string Cases => _cases.Value;
    private readonly Lazy<string> _cases;

    public NavAuditCompany()
    {
        // Lazy builds the copy once, on first read of Cases. File.Copy would throw if the copy
        // already existed.
        _cases = new(() =>
        {
            var copy = System.IO.Path.ChangeExtension(Path, ".cases.awdb");
            File.Copy(Path, copy);
            SampleCompany.Exec(copy, File.ReadAllText(SampleCompany.Data("NavAudit", "cases.sql")));
            return copy;
        });
        // Stores the login, password, keys and tax number the download service needs, for the TEST
        // environment.
        SampleCompany.Exec(Path, "INSERT INTO nav_technical_user (login, password, signing_key, exchange_key, tax_number, environment) VALUES (?, ?, ?, 'x', '25318744-2-03', 'TEST')",
            "tiszavirag1", "Jelszo123!", "ts-12cd-34ef-5678-9abc-def01234567");
        // The server lives only until the constructor ends, so every download finishes inside it.
        // Constructors cannot await, hence GetAwaiter().GetResult().
        using var server = NavTests.Serve(SampleCompany.Data("NavAudit"));
        var nav = NavTests.Service(Path);
        foreach (var direction in new[] { "OUTBOUND", "INBOUND" })
        {
            Assert.Null(NavTests.Download(nav, Path, direction, new(2024, 11, 1), new(2025, 1, 31)).GetAwaiter().GetResult());
            // The detailed download runs after the list download for the same direction.
            new NavInvoiceDetailedDownloadService(Path, nav).StartDownloadAsync(direction, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}

/// <summary>
/// NAV side: INV-2024-001 matches, 002 has another customer tax number, 003 another amount, 005 is EUR at another rate,
/// 006 has a later delivery date (January), 007 is not booked, 004 is missing from the series; inbound ML-24-0931 matches
/// and PI-24/5821 is booked twice. The books' supplier invoices without NAV data are the ones only in the books.
/// </summary>
[Collection(nameof(AppSettings))]
public class NavAuditTests(NavAuditCompany company) : CompanyTest, IClassFixture<NavAuditCompany>
{
    private static readonly DateTime From = new(2024, 1, 1), To = new(2024, 12, 31);
    private readonly NavAuditComparisonService _service = new();

    [Fact]
    public async Task ComparisonRunsEveryAnalysisPerDirectionAndKeyAndFiltersItsTabs()
    {
        SampleCompany.Open(company.Path);
        var vm = new NavAuditComparisonViewModel();
        await vm.LoadNaplokCommand.ExecuteAsync(null);
        // Loading the journals also sets the period to the company year.
        Assert.Equal((4, From, To), (vm.Naplok.Count, vm.DateFrom, vm.DateTo));
        var summaries = new List<string>();
        // The two loops cover four combinations. Each adds one summary line, and only outbound
        // with PuazoToKey is also checked in detail.
        foreach (var dir in new[] { ComparisonDirection.OUTBOUND, ComparisonDirection.INBOUND })
            foreach (var key in new[] { MatchKeyMode.PuazoToKey, MatchKeyMode.Bizszam })
            {
                (vm.SelectedDirection, vm.SelectedMatchKey) = (dir, key);
                await vm.RunAllAnalysesCommand.ExecuteAsync(null);
                Assert.Empty(Dialogs.Messages);
                // Each line holds the completeness and existence counts, then the summaries of the
                // amount, timing, partner, currency and gap analyses.
                summaries.Add($"{dir} {key}: {vm.CompletenessRows.Count} {vm.ExistenceRows.Count} | {vm.AmountResultSummary} | {vm.TimingResultSummary} | {vm.PartnerResultSummary} | {vm.CurrencyResultSummary} | {vm.InvoiceGapDisplaySummary}");
                if ((dir, key) == (ComparisonDirection.OUTBOUND, MatchKeyMode.PuazoToKey)) Outbound(vm);
            }
        // For the inbound direction the gap summary is a fixed notice instead of counts.
        Assert.Equal([
            "OUTBOUND PuazoToKey: 1 12 | 2 eltérés · 3 nettó és bruttó egyezés · 0 bruttó egyezés · 1 lefedettségi jelzés | 5 párosított · 1 teljesítési eltérés · 1 áfaidőszak-jelzés · 1 pár nélküli · 0 bizonytalan párosítás · 1 teljesítési vagy áfaadat-jelzés | 1 igazolt adószámeltérés · 3 egyezés (0 csoporttag) · 2 lefedettségi jelzés · 0 visszafordítást tartalmazó bizonylat | 1 igazolt eltérés · 0 egyező árfolyam · 0 kerekítési határon belül · 0 lefedettségi jelzés | 6 vizsgált NAV-okirat · 1 sorozat · 1 hiányzó tartomány · 1 hiányzó sorszám",
            "OUTBOUND Bizszam: 1 39 | 0 eltérés · 0 nettó és bruttó egyezés · 0 bruttó egyezés · 11 lefedettségi jelzés | 0 párosított · 0 teljesítési eltérés · 0 áfaidőszak-jelzés · 6 pár nélküli · 0 bizonytalan párosítás · 0 teljesítési vagy áfaadat-jelzés | 0 igazolt adószámeltérés · 0 egyezés (0 csoporttag) · 6 lefedettségi jelzés · 0 visszafordítást tartalmazó bizonylat | 1 igazolt eltérés · 0 egyező árfolyam · 0 kerekítési határon belül · 0 lefedettségi jelzés | 6 vizsgált NAV-okirat · 1 sorozat · 1 hiányzó tartomány · 1 hiányzó sorszám",
            "INBOUND PuazoToKey: 0 18 | 1 eltérés · 1 nettó és bruttó egyezés · 0 bruttó egyezés · 6 lefedettségi jelzés | 1 párosított · 0 teljesítési eltérés · 0 áfaidőszak-jelzés · 0 pár nélküli · 1 bizonytalan párosítás · 0 teljesítési vagy áfaadat-jelzés | 0 igazolt adószámeltérés · 1 egyezés (0 csoporttag) · 1 lefedettségi jelzés · 0 visszafordítást tartalmazó bizonylat | 0 igazolt eltérés · 0 egyező árfolyam · 0 kerekítési határon belül · 1 lefedettségi jelzés | A sorszámvizsgálat kimenő NAV-okiratokra vonatkozik. Futtassa az elemzést Kimenő irányban.",
            "INBOUND Bizszam: 0 39 | 0 eltérés · 0 nettó és bruttó egyezés · 0 bruttó egyezés · 12 lefedettségi jelzés | 0 párosított · 0 teljesítési eltérés · 0 áfaidőszak-jelzés · 2 pár nélküli · 0 bizonytalan párosítás · 0 teljesítési vagy áfaadat-jelzés | 0 igazolt adószámeltérés · 0 egyezés (0 csoporttag) · 2 lefedettségi jelzés · 0 visszafordítást tartalmazó bizonylat | 0 igazolt eltérés · 0 egyező árfolyam · 0 kerekítési határon belül · 1 lefedettségi jelzés | A sorszámvizsgálat kimenő NAV-okiratokra vonatkozik. Futtassa az elemzést Kimenő irányban."
        ], summaries);
    }

    /// <summary>
    /// Each result tab's filters are cycled in Enum.GetValues order, and the invoice numbers shown
    /// for each are collected. The expected arrays follow the enums' declaration order.
    /// </summary>
    private static void Outbound(NavAuditComparisonViewModel vm)
    {
        Assert.Equal(["INV-2024-007"], vm.CompletenessRows.Select(r => r.InvoiceNumber));
        Assert.Equal(["INV-2024-003", "INV-2024-005"], vm.AmountDisplayRows.Select(r => r.InvoiceNumber));
        // By default only the deviating amount rows are shown; ShowAllAmountRows lists all six.
        vm.ShowAllAmountRows = true;
        Assert.Equal(6, vm.AmountDisplayRows.Count);
        string Show<T>(IEnumerable<T> rows, Func<T, string> number) => string.Join(" ", rows.Select(number));
        var timing = new List<string>();
        foreach (var f in Enum.GetValues<TimingResultFilter>()) { vm.SelectedTimingFilter = f; timing.Add(Show(vm.TimingDisplayRows, r => r.InvoiceNumber)); }
        var partner = new List<string>();
        foreach (var f in Enum.GetValues<PartnerResultFilter>()) { vm.SelectedPartnerFilter = f; partner.Add(Show(vm.PartnerDisplayRows, r => r.InvoiceNumber)); }
        var currency = new List<string>();
        foreach (var f in Enum.GetValues<CurrencyResultFilter>()) { vm.SelectedCurrencyFilter = f; currency.Add(Show(vm.CurrencyDisplayRows, r => r.InvoiceNumber)); }
        var gaps = new List<string>();
        // Gap rows show their kind and first invoice: a LYUK row for the missing 004 and a
        // LEFEDETTSEG row for the series from 001.
        foreach (var f in Enum.GetValues<InvoiceGapResultFilter>()) { vm.SelectedInvoiceGapFilter = f; gaps.Add(Show(vm.InvoiceGapDisplayRows, r => r.RowKind + ":" + r.DisplayFirstInvoice)); }
        Assert.Equal(["INV-2024-006", "INV-2024-001 INV-2024-002 INV-2024-003 INV-2024-005 INV-2024-006 INV-2024-007", "INV-2024-006", "INV-2024-006", "INV-2024-005 INV-2024-007"], timing);
        Assert.Equal(["INV-2024-002", "INV-2024-001 INV-2024-002 INV-2024-003 INV-2024-005 INV-2024-006 INV-2024-007", "INV-2024-001 INV-2024-003 INV-2024-006", "", "INV-2024-005 INV-2024-007", ""], partner);
        Assert.Equal(["INV-2024-005", "INV-2024-005", "", "", ""], currency);
        Assert.Equal(["LYUK:INV-2024-004 LEFEDETTSEG:INV-2024-001", "LYUK:INV-2024-004 LEFEDETTSEG:INV-2024-001", "LYUK:INV-2024-004", "LEFEDETTSEG:INV-2024-001", ""], gaps);
    }

    [Fact]
    public async Task VatSummaryTotalsTheNavLinesByRateAndMonthOfThePeriod()
    {
        SampleCompany.Open(company.Path);
        // The direction is outbound, and zero-VAT lines are broken down by VAT code.
        var vm = new NavVatSummaryViewModel(new NavVatSummaryService()) { SelectedInvoiceDirection = "Kimenő", BreakDownZeroVat = true };
        await vm.InitializeCommand.ExecuteAsync(null);

        Assert.Empty(Dialogs.Messages);
        // INV-2024-006 is delivered in January 2025, outside the company's year.
        Assert.Equal(["2024-11 27 2 950000 256500 1206500", "2024-12 KBAET 1 1847250 0 1847250", "2024-12 27 2 1450000 391500 1841500"],
            vm.Rows.Select(r => $"{r.Year}-{r.PeriodDisplay} {r.VatDisplay} {r.InvoiceCount} {r.NetAmount:0} {r.VatAmount:0} {r.GrossAmount:0}"));
        // The totals add up the rows: 2 + 1 + 2 = 5 invoices; 950000 + 1847250 + 1450000 = 4247250
        // net; 256500 + 391500 = 648000 VAT; 1206500 + 1847250 + 1841500 = 4895250 gross.
        Assert.Equal([$"{5:N0} db", $"{4247250:N0} Ft", $"{648000:N0} Ft", $"{4895250:N0} Ft"], [vm.TotalInvoicesText, vm.TotalNetText, vm.TotalVatText, vm.TotalGrossText]);
        Assert.Equal(2, vm.Series.Length);
    }

    [Fact]
    public void AmountQueryGivesEachInvoiceItsStatusAndFigures()
    {
        // Each line holds the status, the invoice, the gross and net differences, and a "?" when
        // the partner is not verified. The differences are blank when there is no pair.
        List<string> Run(string db, ComparisonDirection dir, IReadOnlyList<int>? journals = null) => _service
            .RunAmountDifference(db, dir, MatchKeyMode.PuazoToKey, 1, From, To, journals)
            .Select(r => $"{r.Status} {r.InvoiceNumber} {r.DiffGross:0} {r.DiffNet:0}{(r.PartnerNotVerified ? " ?" : "")}").ToList();

        // For INV-2024-003 the gross difference is 1.27 times the net one (12700 to 10000). For
        // INV-2024-005 they are equal.
        Assert.Equal(["NETTO_BRUTTO_EGYEZIK INV-2024-001 0 0", "NETTO_BRUTTO_EGYEZIK INV-2024-002 0 0 ?", "OSSZEG_ELTERES INV-2024-003 12700 10000",
            "OSSZEG_ELTERES INV-2024-005 -3150 -3150", "NETTO_BRUTTO_EGYEZIK INV-2024-006 0 0", "CSAK_NAV INV-2024-007  "], Run(company.Path, ComparisonDirection.OUTBOUND));
        Assert.Equal(["CSAK_KONYVELES KT-2024/044  ", "NETTO_BRUTTO_EGYEZIK ML-24-0931 0 0", "CSAK_KONYVELES ML-24-1088  ", "NINCS_BELFOLDI_ADOSZAM PCI-88412  ",
            "OSSZEG_ELTERES PI-24/5821 -110998 -87400", "CSAK_KONYVELES PI-24/5907  ", "CSAK_KONYVELES SZI-2024/1187  ", "CSAK_KONYVELES SZI-2024/1302  "],
            Run(company.Path, ComparisonDirection.INBOUND));
        // Restricting the query to journal 2 leaves no outbound booking to pair, so every invoice
        // becomes CSAK_NAV.
        Assert.All(Run(company.Path, ComparisonDirection.OUTBOUND, [2]), r => Assert.StartsWith("CSAK_NAV", r));

        var cases = _service.RunAmountDifference(company.Cases, ComparisonDirection.OUTBOUND, MatchKeyMode.PuazoToKey, 1, From, To);
        // The copy's extra statuses show positive and negative gross on both sides, blank where a
        // side has none.
        Assert.Equal(["SZTORNO_OSSZEG_ELTERES INV-2024-001 1079500/1079500 -1079500/-850000", "BRUTTO_EGYEZIK INV-2024-009 / /",
            "NAV_SZTORNO_NULLA INV-2024-010 1000/ -1000/", "KONYVELES_IDOSZAKON_BELUL INV-2025-002 / /"],
            cases.Where(r => r.Status is not ("NETTO_BRUTTO_EGYEZIK" or "OSSZEG_ELTERES" or "CSAK_NAV"))
                .Select(r => $"{r.Status} {r.InvoiceNumber} {r.NavPositiveGross:0}/{r.AuditPositiveGross:0} {r.NavNegativeGross:0}/{r.AuditNegativeGross:0}"));
    }

    [Fact]
    public void TimingQueryPairsEachNavDocumentAndChecksItsDeliveryAndVatPeriod()
    {
        List<string> Run(string db, ComparisonDirection dir) => _service.RunTimingDifference(db, dir, MatchKeyMode.PuazoToKey, 5, From, To)
            .Select(r => $"{r.InvoiceNumber} {r.PairingStatus} {r.DeliveryStatus} {r.DaysDifference} {r.VatStatus} {r.AuditVatPeriod:yyyy-MM}").ToList();

        // INV-2024-006's NAV delivery date is later, and the difference comes out −8, counted
        // books minus NAV. INV-2024-005 has no VAT period in the books.
        Assert.Equal(["INV-2024-001 PAR_SZAMLASZAM_ES_ADOSZAM EGYEZIK 0 EGYEZIK 2024-11", "INV-2024-002 PAR_CSAK_SZAMLASZAMMAL EGYEZIK 0 EGYEZIK 2024-11",
            "INV-2024-003 PAR_SZAMLASZAM_ES_ADOSZAM EGYEZIK 0 EGYEZIK 2024-12", "INV-2024-005 PAR_CSAK_SZAMLASZAMMAL EGYEZIK 0 AUDIT_AFAIDOSZAK_HIANYZIK ",
            "INV-2024-006 PAR_SZAMLASZAM_ES_ADOSZAM TELJESITESI_ELTERES -8 AFAIDOSZAK_JELZES 2024-12", "INV-2024-007 NINCS_KONYVELESI_PAR NEM_VIZSGALHATO  NEM_VIZSGALHATO "],
            Run(company.Path, ComparisonDirection.OUTBOUND));
        // PI-24/5821 is booked twice, so its pair is ambiguous and it is not checked.
        Assert.Equal(["ML-24-0931 PAR_SZAMLASZAM_ES_ADOSZAM EGYEZIK 0 EGYEZIK 2024-11", "PI-24/5821 NEM_EGYERTELMU_PAR NEM_VIZSGALHATO 0 NEM_VIZSGALHATO 2024-11"],
            Run(company.Path, ComparisonDirection.INBOUND));
        // The slice takes the seventh and eighth rows of the copy's outbound run. A two-day
        // difference falls inside the 5 passed to the query.
        Assert.Equal(["INV-2024-008 SZTORNO_PAR_EREDETI_SZAMLASZAMMAL AUDIT_TELJESITES_HIANYZIK  AUDIT_AFAIDOSZAK_HIANYZIK ",
            "INV-2024-009 PAR_SZAMLASZAM_ES_ADOSZAM TOLERANCIAN_BELUL 2 EGYEZIK 2024-12"], Run(company.Cases, ComparisonDirection.OUTBOUND)[6..8]);
    }

    [Fact]
    public void PartnerQueryComparesTheTaxNumberOfThePairedVoucher()
    {
        List<string> Run(string db, ComparisonDirection dir) => _service.RunPartnerDifference(db, dir, MatchKeyMode.PuazoToKey, From, To)
            .Select(r => $"{r.InvoiceNumber} {r.PartnerStatus} {r.NavTaxNumber}/{r.AuditTaxKey} {r.ReversedLineCount} {r.PairingEvidenceLabel}").ToList();

        // The evidence label lists what supports each pair. INV-2024-002's tax numbers differ in
        // the last digit. The unpaired INV-2024-007 shows "—".
        Assert.Equal(["INV-2024-001 EGYEZIK 11483928/11483928 0 Teljes számlaszám · Bruttó összeghatáron belül · Azonos teljesítés · Azonos kiállítási és könyvelési dátum",
            "INV-2024-002 ADOSZAM_ELTERES 23709158/23709157 0 Teljes számlaszám · Bruttó összeghatáron belül · Azonos teljesítés · Azonos kiállítási és könyvelési dátum",
            "INV-2024-003 EGYEZIK 11483928/11483928 0 Teljes számlaszám · Azonos teljesítés · Azonos kiállítási és könyvelési dátum",
            "INV-2024-005 NAV_ADOSZAM_HIANYZIK / 0 Teljes számlaszám · Azonos teljesítés · Azonos kiállítási és könyvelési dátum",
            "INV-2024-006 EGYEZIK 11483928/11483928 0 Teljes számlaszám · Bruttó összeghatáron belül · Azonos kiállítási és könyvelési dátum",
            "INV-2024-007 NINCS_KONYVELESI_PAR 23709157/  —"], Run(company.Path, ComparisonDirection.OUTBOUND));
        // Only the invoice number and the status are compared for the inbound rows.
        Assert.Equal(["ML-24-0931 EGYEZIK", "PI-24/5821 NEM_EGYERTELMU_PAR"], Run(company.Path, ComparisonDirection.INBOUND).Select(r => string.Join(" ", r.Split(' ')[..2])));
        // INV-2024-008 is paired only through its reference to the original invoice and has one
        // reversed line. INV-2024-012 has a different tax number but is accepted as a group
        // member.
        Assert.Equal(["INV-2024-008 GYENGE_PAROSITAS 11483928/11483928 1 Eredeti számlára hivatkozás · Azonos kiállítási és könyvelési dátum",
            "INV-2024-012 CSOPORTTAG_EGYEZIK 44444444/11483928 0 Teljes számlaszám · Bruttó összeghatáron belül · Azonos teljesítés · Azonos kiállítási és könyvelési dátum"],
            Run(company.Cases, ComparisonDirection.OUTBOUND).Where(r => r.Contains("GYENGE") || r.Contains("CSOPORT")));
    }

    [Fact]
    public void CurrencyQueryComparesTheBookedRateWithTheNavRate()
    {
        var eur = _service.RunCurrencyDifference(company.Path, ComparisonDirection.OUTBOUND, From, To).Single();
        // The residual corresponds to 4500 in the foreign currency at a rate gap of 0.7: 4500 ×
        // (411.2 − 410.5) = 3150.
        Assert.Equal("INV-2024-005 TELJES_PUAZO EUR/EUR 410.5/411.2 3150 ARFOLYAM_ELTERES",
            FormattableString.Invariant($"{eur.InvoiceNumber} {eur.MatchMethod} {eur.NavCurrency}/{eur.AuditCurrency} {eur.NavRate:0.##}/{eur.AuditImpliedRate} {eur.HufResidual:0} {eur.Status}"));
        // The inbound USD invoice exists only in the books.
        Assert.Equal(["PCI-88412 USD CSAK_KONYVELES"], _service.RunCurrencyDifference(company.Path, ComparisonDirection.INBOUND, From, To)
            .Select(r => $"{r.InvoiceNumber} {r.AuditCurrencyDisplay} {r.Status}"));
        Assert.Equal(["INV-2024-005 ARFOLYAM_ELTERES", "INV-2024-012 ARFOLYAM_EGYEZIK", "INV-2024-013 KEREKITESI_HATARON_BELUL"],
            _service.RunCurrencyDifference(company.Cases, ComparisonDirection.OUTBOUND, From, To).Select(r => $"{r.InvoiceNumber} {r.Status}"));
    }

    [Fact]
    public void InvoiceGapQueryFindsTheMissingNumberOfTheOutgoingSeries()
    {
        // RangeSize and InvoiceCountInPeriod, and also PreviousInvoice and NextInvoice, are joined
        // without a separator, so the string does not show which field of each pair is filled.
        string Show(InvoiceGapRow r) => $"{r.Status} {r.Prefix} {r.DisplayFirstInvoice}-{r.DisplayLastInvoice} {r.RangeSize}{r.InvoiceCountInPeriod} {r.PreviousInvoice}{r.NextInvoice}";
        // 004 is missing between 003 and 005, and the coverage row spans 001 to 007.
        Assert.Equal(["SORSZAM_LYUK INV-2024- INV-2024-004-INV-2024-004 1 INV-2024-003INV-2024-005", "SOROZAT_LEFEDETTSEG INV-2024- INV-2024-001-INV-2024-007 6 "],
            _service.RunInvoiceGaps(company.Path, ComparisonDirection.OUTBOUND, From, To).Select(Show));
        // With an earlier end date, INV-2024-006 is reported as loaded outside the period.
        Assert.Equal(["SORSZAM_LYUK", "SOROZAT_LEFEDETTSEG", "IDOSZAKON_KIVUL_BETOLTVE INV-2024-006"],
            _service.RunInvoiceGaps(company.Path, ComparisonDirection.OUTBOUND, From, new(2024, 12, 20)).Select(r => $"{r.Status} {r.ObservedInvoice}".Trim()));
        // Gap checking only applies to outbound documents, so the inbound run is empty.
        Assert.Empty(_service.RunInvoiceGaps(company.Path, ComparisonDirection.INBOUND, From, To));
    }
}
