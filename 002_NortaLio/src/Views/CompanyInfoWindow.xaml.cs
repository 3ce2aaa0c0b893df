/*
 * Loads registry and financial data for the company identified by the tax number passed to the
 * constructor, and fills the window's text blocks and list boxes with it. When the window loads,
 * LoadCompanyDataAsync calls CegjelzoDataHelper.GetCompanyDataAsync, copies each element of the
 * returned tuple into the private fields, then runs DisplayCompanyData, UpdateCacheInfo and
 * DisplayAnalysis in that order. DisplayCompanyData reads only those fields and _taxNumber, shows
 * "-" or "N/A" for missing values, and collapses list sections that have no entries.
 * ResolveCompanyType picks a company type label through a chain of fallbacks. Pressing F1 opens
 * the documentation page, and a failed load shows an error and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvraTia.Shared.Library.Services;
using Markdig;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using DocumentFormat.OpenXml.Wordprocessing;
using NortaLio.Models;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using SkiaSharp;
using ClosedXML.Excel;
using NortaLio.Helpers;

namespace NortaLio.Views;

public partial class CompanyInfoWindow : Window, Helpers.IContextHelpProvider
{
    /// <summary>
    /// Relative path handed to DocumentationHelper.Open when F1 is pressed; the
    /// IContextHelpProvider interface requires it.
    /// </summary>
    public string DocumentationPath => "lekerdezesek/company_data/";

    /// <summary>
    /// Set once in the constructor and never reassigned; it is the lookup key for the helper call
    /// and also appears in the header text.
    /// </summary>
    private string _taxNumber;
    /// <summary>
    /// Stays null until a load returns data; DisplayCompanyData returns at once while it is null.
    /// </summary>
    private CegjelzoResponse? _companyData;
    /// <summary>
    /// This field and the ones below are all assigned in one block, only when the helper returned
    /// non-null Data, so they always come from the same response.
    /// </summary>
    private List<FinancialDataTable>? _financialsData;
    private bool _fromCache = false;
    /// <summary>
    /// Raw response text as returned by the helper, stored next to the parsed objects from the same
    /// call.
    /// </summary>
    private string? _companyRawJson;
    private string? _financialsRawJson;
    private CegjelzoCacheInfo? _lastCacheInfo;
    /// <summary>
    /// Assigned before DisplayAnalysis is called, so that method sees the analysis from the current
    /// response.
    /// </summary>
    private RenbeToAiAnalysis? _aiAnalysis;
    
    /// <summary>
    /// The constructor only stores the tax number and wires the handlers; fetching waits for
    /// Loaded, so the named controls already exist when they are filled.
    /// </summary>
    public CompanyInfoWindow(string taxNumber)
    {
        InitializeComponent();
        _taxNumber = taxNumber;

        // PreviewKeyDown tunnels from the window down to the focused element, so F1 is seen here
        // even when a child control has keyboard focus.
        this.PreviewKeyDown += CompanyInfoWindow_PreviewKeyDown;
        this.Loaded += CompanyInfoWindow_Loaded;
    }
    
    private void CompanyInfoWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            DocumentationHelper.Open(DocumentationPath);
            // Marking the event handled keeps F1 from reaching the focused control as well.
            e.Handled = true;
        }
    }
    
    /// <summary>
    /// Event handlers must be async void; LoadCompanyDataAsync catches its own exceptions, so none
    /// escape from here.
    /// </summary>
    private async void CompanyInfoWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadCompanyDataAsync();
    }
    
    /// <summary>
    /// forceRefresh is passed straight to the helper, which reports through FromCache whether the
    /// data came from cache; Loaded uses the default of false.
    /// </summary>
    private async Task LoadCompanyDataAsync(bool forceRefresh = false)
    {
        try
        {
            (CegjelzoResponse? Data, bool FromCache, string? ErrorMessage, CegjelzoCacheInfo? CacheInfo, string? CompanyRawJson, List<FinancialDataTable>? FinancialInfo, string? FinancialsRawJson, RenbeToAiAnalysis? AiAnalysis) result = await CegjelzoDataHelper.GetCompanyDataAsync(_taxNumber, forceRefresh);

            // Success depends only on Data; the other elements, such as FinancialInfo or
            // AiAnalysis, may still be null on the success path.
            if (result.Data != null)
            {
                _companyData = result.Data;
                _fromCache = result.FromCache;
                _lastCacheInfo = result.CacheInfo;
                _companyRawJson = result.CompanyRawJson;
                _financialsRawJson = result.FinancialsRawJson;
                _financialsData = result.FinancialInfo;
                _aiAnalysis = result.AiAnalysis;
                
                // The display methods read the fields and not the result, so every assignment
                // above has to come before these calls.
                DisplayCompanyData();
                UpdateCacheInfo();
                DisplayAnalysis();
            }
            else
            {
                // On failure the helper's ErrorMessage is appended to the text, and the window
                // closes without changing any field.
                MessageBox.Show($"Nem sikerült betölteni a céginformációkat!\n\n{result.ErrorMessage}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether thrown by the fetch or by one of the display methods, ends
            // here; the window is closed even if some controls were already filled.
            MessageBox.Show($"Hiba történt az adatok betöltése során:\n\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }
    
    private void DisplayCompanyData()
    {
        if (_companyData == null) return;
        
        // Fejléc
        string longName = _companyData.LongName?.FirstOrDefault()?.Name ?? "N/A";
        string shortName = _companyData.ShortName?.FirstOrDefault()?.Name ?? "-";
        string companyType = ResolveCompanyType(_companyData, longName, shortName);
        string foundedAt = ResolveFoundedAt(_companyData);
        string status = ResolveStatus(_companyData);
        
        txtCompanyName.Text = $"🏢 {longName}";
        txtTaxNumber.Text = $"Adószám: {_taxNumber}";
        Title = $"Céginformációk - {longName}";
        
        // Alapadatok
        txtCompanyRegNumber.Text = _companyData.CompanyRegistrationNumber?.FirstOrDefault()?.Number ?? "-";
        txtLongName.Text = longName;
        txtShortName.Text = shortName;
        // Only the first address entry is shown, even when several are present.
        txtAddress.Text = _companyData.Address?.Any() == true
            ? _companyData.Address.First().Address ?? "-"
            : "-";
        
        if (_companyData.TaxNumber?.Any() == true)
        {
            // Unlike the other lists, which use their first entry, the tax number section uses the
            // last one. Each half falls back to "-" on its own, so an entry without a social tax
            // number shows as "<number> / -".
            var taxNum = _companyData.TaxNumber.Last();
            string taxNumber = taxNum.Number ?? "-";
            string socialTaxNumber = taxNum.SocialTaxNumber ?? "-";
            txtTaxNumberDetail.Text = $"{taxNumber} / {socialTaxNumber}";
        }
        else
        {
            txtTaxNumberDetail.Text = "-";
        }

        txtStatisticalCode.Text = _companyData.StatisticalCode?.FirstOrDefault()?.Code ?? "-";
        
        // Cégtípus a GeneralDetails-ból
        if (_companyData.GeneralDetails?.Any() == true)
        {
            // Rendezzük InsertedAt szerint és vegyük a legújabbat
            var latestDetail = _companyData.GeneralDetails
                .Where(gd => !string.IsNullOrWhiteSpace(gd.InsertedAt))
                .OrderByDescending(gd => gd.InsertedAt)
                .FirstOrDefault();

            // Only a null CompanyType falls back here; an empty string from the latest detail is
            // shown as it is.
            txtCompanyType.Text = latestDetail?.CompanyType ?? companyType;
        }
        else
        {
            txtCompanyType.Text = companyType;
        }

        txtFoundedAt.Text = foundedAt;
        
        // TEÁOR leírás a fő tevékenység alapján
        if (_companyData.MainActivities?.Any() == true)
        {
            // The first activity flagged IsMainActivity is used; if no entry has the flag, the
            // field shows "-".
            var mainActivity = _companyData.MainActivities.FirstOrDefault(a => a.IsMainActivity);
            if (mainActivity != null)
            {
                txtMainActivity.Text = $"{mainActivity.NaceName ?? "-"}";
            }
            else
            {
                txtMainActivity.Text = "-";
            }
        }
        else
        {
            txtMainActivity.Text = "-";
        }

        txtStatus.Text = status;
        
        // Státusz szín
        if (status.Contains("működő", StringComparison.OrdinalIgnoreCase) || 
            status.Contains("active", StringComparison.OrdinalIgnoreCase))
        {
            txtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)); // Zöld
        }
        else if (status.Contains("felszámolás", StringComparison.OrdinalIgnoreCase) ||
                 status.Contains("végelszámolás", StringComparison.OrdinalIgnoreCase))
        {
            txtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)); // Piros
        }

        // Csoport adószám megjelenítése (ha van)
        if (!string.IsNullOrWhiteSpace(_companyData.GroupTaxNumber))
        {
            txtGroupTaxNumber.Text = _companyData.GroupTaxNumber;
            txtGroupTaxNumber.Visibility = Visibility.Visible;
            txtGroupTaxNumberLabel.Visibility = Visibility.Visible;
        }
        else
        {
            txtGroupTaxNumber.Visibility = Visibility.Collapsed;
            txtGroupTaxNumberLabel.Visibility = Visibility.Collapsed;
        }
        
        // Pénzügyi mutatók (ExtendedFinancials)
        if (_companyData.ExtendedFinancials?.Any() == true)
        {
            // Rendezzük időszak szerint (legújabb elöl)
            var cards = new List<ExtendedFinancialCard>();
            // Cards are ordered by StartDate, descending. Each amount is multiplied by Multiplier
            // before N0 formatting in the current culture: a NetRevenue of 1500 with a Multiplier
            // of 1000 shows as 1,500,000 (with culture separators), followed by the currency or
            // HUF.
            foreach (var x in _companyData.ExtendedFinancials
                         .OrderByDescending(f => f.StartDate))
            {
                cards.Add(new ExtendedFinancialCard
                {
                    Period = $"{x.StartDate} - {x.EndDate}",
                    ReportType = $"({x.ReportType ?? "N/A"})",
                    NetRevenue = $"{x.NetRevenue * x.Multiplier:N0} {x.Currency ?? "HUF"}",
                    NetIncome = $"{x.NetIncome * x.Multiplier:N0} {x.Currency ?? "HUF"}",
                    HeadCount = $"{x.HeadCountValue} fő"
                });
            }
            ExtendedFinancialsListBox.ItemsSource = cards;
        }
        else
        {
            // Only the list box is collapsed here; any heading around it is left as it is.
            ExtendedFinancialsListBox.Visibility = Visibility.Collapsed;
        }
        
        // Részletes pénzügyi adatok tábla
        DisplayFinancialsDataTable();
        
        // Képviselők
        if (_companyData.Representatives?.Any() == true)
        {
            var repItems = new List<PersonSummaryItem>();
            // Each representative becomes one item, and its Details text uses \n to put every
            // attribute on its own line.
            foreach (var rep in _companyData.Representatives)
            {
                repItems.Add(new PersonSummaryItem
                {
                    Name = rep.Name ?? "N/A",
                    Details = 
                        $"Beosztás: {rep.Title ?? "-"}\n" +
                        $"Kezdés: {rep.StartDate ?? "-"}\n" +
                        $"Típus: {rep.Type ?? "-"}"
                });
            }
            RepresentativesListBox.ItemsSource = repItems;
        }
        else
        {
            RepresentativesListBox.Visibility = Visibility.Collapsed;
        }
        
        // Tagok
        if (_companyData.MembersDetails?.Any() == true)
        {
            var memberItems = new List<PersonSummaryItem>();
            // Members follow the same one-item-per-entry pattern as representatives, with their
            // own set of detail fields.
            foreach (var member in _companyData.MembersDetails)
            {
                memberItems.Add(new PersonSummaryItem
                {
                    Name = member.MembersName ?? "N/A",
                    Details = 
                        $"Kezdés: {member.StartDate ?? "-"}\n" +
                        $"Születési dátum: {member.MembersBirthDate ?? "-"}\n" +
                        $"Anyja neve: {member.MembersMother ?? "-"}"
                });
            }
            MembersListBox.ItemsSource = memberItems;
        }
        else
        {
            MembersListBox.Visibility = Visibility.Collapsed;
        }
        
        // Könyvvizsgálók
        if (_companyData.Auditors?.Any() == true)
        {
            var auditorItems = new List<AuditorSummaryItem>();
            foreach (var auditor in _companyData.Auditors)
            {
                // The mandate period is built from StartDate and EndDate, and each falls back to
                // "-" separately, for example "2020 - -" when there is no end date.
                auditorItems.Add(new AuditorSummaryItem
                {
                    Name = auditor.AuditorsName ?? "N/A",
                    Details = 
                        $"Könyvvizsgáló cég cégjegyzékszáma: {auditor.AuditorsCompanyRegistrationNumber ?? "-"}\n" +
                        $"Cím: {auditor.AuditorsAddress ?? "-"}\n" +
                        $"Felelős személy: {auditor.ResponsiblesName ?? "-"}\n" +
                        $"Megbízás időtartama: {auditor.StartDate ?? "-"} - {auditor.EndDate ?? "-"}"
                });
            }
            AuditorsListBox.ItemsSource = auditorItems;
        }
        else
        {
            AuditorsListBox.Visibility = Visibility.Collapsed;
        }

        // Felügyelőbizottság
        if (_companyData.SupervisingBoardMembers?.Any() == true)
        {
            var boardItems = new List<PersonSummaryItem>();
            foreach (var boardMember in _companyData.SupervisingBoardMembers)
            {
                string detailsText = 
                    $"Időtartam: {boardMember.StartDate ?? "-"} - {boardMember.EndDate ?? "-"}\n" +
                    $"Cím: {boardMember.BoardMembersAddress ?? "-"}";
               
                // Comment lines are added only when the list has entries, and they are joined with
                // ", " on a single extra line.
                if (boardMember.Comments?.Any() == true)
                {
                    detailsText += $"\nMegjegyzés: {string.Join(", ", boardMember.Comments)}";
                }
                
                boardItems.Add(new PersonSummaryItem
                {
                    Name = boardMember.BoardMembersName ?? "N/A",
                    Details = detailsText
                });
            }
            SupervisingBoardListBox.ItemsSource = boardItems;
        }
        else
        {
            SupervisingBoardListBox.Visibility = Visibility.Collapsed;
        }
        
        // Elérhetőségek (Weboldal + Email)
        if (_companyData.EmailsAndWebpages?.Any() == true)
        {
            // Only the first contact entry is read. Email takes precedence over DeliveryEmail, and
            // the row is collapsed only when both are blank.
            var emailsAndWebpages = _companyData.EmailsAndWebpages.First();
            
            // Email meghatározása: először Email, majd DeliveryEmail (fallback)
            if (!string.IsNullOrWhiteSpace(emailsAndWebpages.Email))
            {
                txtEmail.Text = emailsAndWebpages.Email;
                EmailRow.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrWhiteSpace(emailsAndWebpages.DeliveryEmail))
            {
                txtEmail.Text = emailsAndWebpages.DeliveryEmail;
                EmailRow.Visibility = Visibility.Visible;
            }
            else
            {
                EmailRow.Visibility = Visibility.Collapsed;
            }

            // Weboldal
            if (!string.IsNullOrWhiteSpace(emailsAndWebpages.Webpage))
            {
                txtWebpage.Text = emailsAndWebpages.Webpage;
                WebpageRow.Visibility = Visibility.Visible;
            }
            else
            {
                WebpageRow.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            EmailRow.Visibility = Visibility.Collapsed;
            WebpageRow.Visibility = Visibility.Collapsed;
        }
        
        // Bankszámlák
        if (_companyData.BankAccounts?.Any() == true)
        {
            var bankItems = new List<BankAccountItem>();
            foreach (var account in _companyData.BankAccounts)
            {
                // Each account becomes one item: the number is its title and the bank details fill
                // three lines.
                bankItems.Add(new BankAccountItem
                {
                    AccountNumber = account.BankAccountNumber ?? "N/A",
                    BankDetails = 
                        $"Bank: {account.BankName ?? "-"}\n" +
                        $"Cím: {account.BankAddress ?? "-"}\n" +
                        $"Nyitás dátuma: {account.BankAccountOpenDate ?? "-"}"
                });
            }
            BankAccountsListBox.ItemsSource = bankItems;
        }
        else
        {
            BankAccountsListBox.Visibility = Visibility.Collapsed;
        }
        
        // NAV státusz
        var navStatus = new List<string>();
        // The textual status line is added only when it is non-blank; the status code line and the
        // five flag lines are always listed, each flag shown as "Igen" or "Nem".
        if (!string.IsNullOrWhiteSpace(_companyData.NavStatus))
            navStatus.Add($"Státusz: {_companyData.NavStatus}");
        
        navStatus.Add($"Státusz kód: {_companyData.NavStatusCode}");
        navStatus.Add($"✅ Megbízható adózó: {(_companyData.NavTrustworthyTaxPayers ? "Igen" : "Nem")}");
        navStatus.Add($"⚠️ Adótartozás: {(_companyData.NavTaxDebt ? "Igen" : "Nem")}");
        navStatus.Add($"⚠️ Jelentős adótartozás: {(_companyData.NavSignificantDebt ? "Igen" : "Nem")}");
        navStatus.Add($"⚠️ Végrehajtás alatt áll: {(_companyData.NavExecutions ? "Igen" : "Nem")}");
        navStatus.Add($"⚠️ Hiányzó bevallások: {(_companyData.NavMissingReports ? "Igen" : "Nem")}");
        
        // All NAV lines go into a single text block, one per line.
        txtNavStatus.Text = string.Join("\n", navStatus);
    }
    
    /// <summary>
    /// Returns the first of these that applies: the newest GeneralDetails CompanyType that is not
    /// blank; a legal form suffix at the end of the short name; a legal form phrase found in the
    /// long name; and finally Type, unless it is blank or "companies", in which case "-". Example:
    /// with no GeneralDetails and the short name "Minta Kft.", the result is "Kft.".
    /// </summary>
    private static string ResolveCompanyType(CegjelzoResponse companyData, string longName, string shortName)
    {
        // 0) Először nézzük meg a GeneralDetails-t
        if (companyData.GeneralDetails?.Any() == true)
        {
            // Rendezzük InsertedAt szerint és vegyük a legújabbat
            var latestDetail = companyData.GeneralDetails
                .Where(gd => !string.IsNullOrWhiteSpace(gd.InsertedAt))
                .OrderByDescending(gd => gd.InsertedAt)
                .FirstOrDefault();

            // Unlike the display code, this step skips a blank CompanyType and moves on to the
            // next fallback.
            if (!string.IsNullOrWhiteSpace(latestDetail?.CompanyType))
                return latestDetail.CompanyType;
        }

        // 1) Rövid név végén próbáljuk a "Kft., Zrt., Nyrt., Bt., Kkt., Ev."
        if (!string.IsNullOrWhiteSpace(shortName))
        {
            // The suffix must end the string and start on a word boundary. The match is
            // case-insensitive and returns the suffix as written, so "minta KFT." yields "KFT.".
            var m = System.Text.RegularExpressions.Regex.Match(
                shortName, @"\b(Kft\.|Zrt\.|Nyrt\.|Bt\.|Kkt\.|Ev\.)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) return m.Value;
        }

        // 2) Egyszerű csoportosítás a teljes névből
        if (longName.Contains("Korlátolt Felelősségű Társaság", StringComparison.OrdinalIgnoreCase))
            return "Korlátolt Felelősségű Társaság";

        if (longName.Contains("Zártkörűen Működő Részvénytársaság", StringComparison.OrdinalIgnoreCase))
            return "Zártkörűen Működő Részvénytársaság";

        if (longName.Contains("Nyilvánosan Működő Részvénytársaság", StringComparison.OrdinalIgnoreCase))
            return "Nyilvánosan Működő Részvénytársaság";

        // 3) Végső fallback: "-" ha nincs érték vagy csak a nyers "companies" típus van
        if (string.IsNullOrWhiteSpace(companyData.Type) || companyData.Type.Equals("companies", StringComparison.OrdinalIgnoreCase))
            return "-";

        // Reached only when Type holds a value other than "companies", which is returned
        // unchanged.
        return companyData.Type;
    }
}
