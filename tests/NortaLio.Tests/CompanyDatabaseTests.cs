/*
 * Imports the sample AuditXML into an empty company file and checks that the import's statistics,
 * the row counts of every table and the joined entry view all agree with the XML itself. The
 * second test drives the import view model through one load that succeeds and one that fails, and
 * reads the log it keeps. It then copies the XML's company data into the open company.
 */
using System.Data;
using System.Globalization;
using System.Xml.Linq;

namespace NortaLio.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so the tests that share
/// AppSettings cannot interfere.
/// </summary>
[Collection(nameof(AppSettings))]
public class CompanyDatabaseTests : CompanyTest
{
    [Fact]
    public void AuditXmlImportFillsEveryTableAndTheFullEntryView()
    {
        var path = SampleCompany.CreateEmpty();
        var stats = SampleCompany.Import(path, SampleCompany.XmlPath);

        var root = XDocument.Load(SampleCompany.XmlPath).Root!;
        // The block names are listed in the same order as the statistics tuple on the assert
        // below, because arrays are compared position by position.
        int[] expected = [.. new[] { "Naplok", "Idoszakok", "Szamlaszamok", "Partnerek", "Rogzitok", "FkBizonylatok", "FkTetelek" }
            .Select(block => root.Element(block)!.Elements().Count())];
        Assert.Equal(expected, new[] { stats.Naplok, stats.Idoszakok, stats.Szamlaszamok, stats.Partnerek, stats.Rogzitok, stats.Bizonylatok, stats.Tetelek });

        // Ten scalars come back. The first seven are the table counts and the eighth is the
        // company data row. The ninth compares szamlaszam to the literal '311%' with =, so it
        // counts a parameter stored with % as text. The tenth counts view rows whose two account
        // names resolved and whose partner is either empty or named.
        var counts = SampleCompany.Query(path, """
            SELECT (SELECT count(*) FROM auditxml_naplok), (SELECT count(*) FROM auditxml_idoszakok),
                   (SELECT count(*) FROM auditxml_szamlaszamok), (SELECT count(*) FROM auditxml_partnerek),
                   (SELECT count(*) FROM auditxml_rogzitok), (SELECT count(*) FROM auditxml_bizonylatok),
                   (SELECT count(*) FROM auditxml_tetelek), (SELECT count(*) FROM auditxml_cegadatok),
                   (SELECT count(*) FROM auditxml_parameterek_szamlaszamok WHERE tipus = 'vevo' AND szamlaszam = '311%'),
                   (SELECT count(*) FROM v_auditxml_teljes WHERE tszamla_nev IS NOT NULL AND kszamla_nev IS NOT NULL
                        AND (partner_kod = '' OR partner_nev IS NOT NULL))
            """).Rows[0].ItemArray;
        // The expected list is the seven block counts, one company row, one matching parameter
        // row, and the view count. That last value equals the item count expected[^1], so every
        // entry joined completely.
        Assert.Equal<int>([.. expected, 1, 1, expected[^1]], counts.Select(Convert.ToInt32));

        // DBNull becomes null and numbers are formatted with the invariant culture, so decimals
        // compare as text such as "-250000.00".
        var rows = SampleCompany.Query(path, """
            SELECT bizszam, naplo_nev, tszamla, tszamla_nev, partner_nev, osszeg, devosszeg, devarfolyam, szt, szttetid, rogzito_nev
            FROM v_auditxml_teljes WHERE tetid IN (24, 34) ORDER BY tetid
            """).Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture))).ToList();
        Assert.Equal(["SZSZ-2024-107", "Szállító számlák", "529", "Egyéb igénybe vett szolgáltatások", "Pannon Irodaszer Kft.", "-250000.00", null, null, "8", "13", "Kovács Éva"], rows[0]);
        // This row carries a foreign amount and a rate but no szt values. Its osszeg is 4500.00 ×
        // 398.6 = 1793700.00.
        Assert.Equal(["BANK-2024-12", "Bank", "385", "Devizaszámla EUR", "Alpine Handels GmbH", "1793700.00", "4500.00", "398.600000", null, null, "Kovács Éva"], rows[1]);
    }

    [Fact]
    public async Task AuditXmlImportViewModelLogsEachLoadAsSuccessfulOrFailed()
    {
        var path = SampleCompany.CreateEmpty();
        var folder = Path.GetDirectoryName(path)!;
        File.WriteAllText(Path.Combine(folder, "ures.xml"), "<AuditXML/>");
        File.WriteAllText(Path.Combine(folder, "hibas.xml"), "<AuditXML><Naplok><Naplo><Kod>1</Kod></Naplok></AuditXML>");
        var vm = new AuditXmlImportViewModel(new DuckDbDatabaseService(), path);

        // Only a file without blocks succeeds here: each block reports progress through WPF's Dispatcher.
        vm.SelectedFilePath = Path.Combine(folder, "ures.xml");
        // The two imports run one after the other, and the view model keeps a log entry for each.
        await vm.RunImportAsync();
        vm.SelectedFilePath = Path.Combine(folder, "hibas.xml");
        await vm.RunImportAsync();
        vm.Cleanup();

        // The newest load is listed first, so the failing second file leads.
        Assert.Equal(["Sikertelen", "Sikeres"], vm.Betoltesek.Select(b => b.Statusz));
        Assert.Equal(["hibas.xml", "ures.xml"], vm.Betoltesek.Select(b => b.Fajlnev));
        // In hibas.xml the Naplo element is never closed, so the failure message names it.
        Assert.Contains("'Naplo'", vm.Betoltesek[0].Uzenet);
        Assert.StartsWith("Sikeres betöltés: 0 xml adat", vm.Betoltesek[1].Uzenet);
        Assert.All(vm.Betoltesek, b => Assert.NotNull(b.BetoltesBefejezese));

        // Copying the XML's company data into the open company keeps its year.
        var copy = new AuditXmlImportViewModel(new DuckDbDatabaseService(), SampleCompany.Open());
        copy.CopyXmlCegadatokToDbInfoCommand.Execute(null);
        // Cleanup runs before the settings are read.
        copy.Cleanup();
        Assert.Equal(("6000 Kecskemét, Petőfi Sándor utca 12, 2. emelet", "2024"), (AppSettings.Instance.OpenCompanyInfo!.Szekhely, AppSettings.Instance.OpenCompanyInfo.CegEv));
    }
}
