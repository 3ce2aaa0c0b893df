// Placeholder for NavigationPlugin (Services.Navigation.cs), which stays out of the build until the
// detail windows it opens are in: the AI assistant's window-opening functions report that they are
// not available. Delete this file when Services.Navigation.cs comes into the build.
namespace NortaLio.Services;

public class NavigationPlugin
{
    public NavigationPlugin(string databasePath) { }

    private static void Unavailable() =>
        throw new NotSupportedException("A részletező ablakok ebből a változatból még nem nyithatók meg.");

    public void OpenAccountDetails(string accountNumber) => Unavailable();
    public void OpenDocumentDetails(int bizID) => Unavailable();
    public void OpenDocumentDetailsByNumber(string documentNumber) => Unavailable();
    public void OpenPartnerDetails(string partnerCode) => Unavailable();
    public void OpenPartnerDetailsByName(string partnerNameFragment) => Unavailable();
    public void ShowCompanyInfo(string taxNumber) => Unavailable();
    public void OpenQueryBuilder(string dataSource, string fieldName1, string operator1, string value1, string fieldName2,
        string operator2, string value2, string fieldName3, string operator3, string value3, bool autoRun) => Unavailable();
}
