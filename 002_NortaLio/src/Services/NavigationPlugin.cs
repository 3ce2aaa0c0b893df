/*
 * Exposes Semantic Kernel functions that an AI agent can call to open WPF detail windows. The
 * Description texts on the methods and parameters are what the model is given to choose a function
 * and fill its arguments. Each public method runs its work on the UI thread through
 * Dispatcher.Invoke and catches every exception, showing it in a message box. No error reaches the
 * kernel, and the void methods return no result to it. The lookups by document number and by
 * partner name first resolve an identifier with a read-only DuckDB query, then open the window.
 * The only shared state is the database path fixed in the constructor.
 */
using Microsoft.SemanticKernel;
using System.ComponentModel;
using NortaLio.Views;
using DuckDB.NET.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Threading;

namespace NortaLio.Services
{
    /// <summary>
    /// Natív funkciók a részletező ablakok megnyitásához.
    /// </summary>
    public class NavigationPlugin
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged to every window and every read-only
        /// connection this class opens.
        /// </summary>
        private readonly string _databasePath;

        public NavigationPlugin(string databasePath)
        {
            _databasePath = databasePath;
        }

        /// <summary>
        /// Passes accountNumber as both the second and the fourth window constructor argument, with
        /// an empty string between them; no validation is done, so a null or empty number goes
        /// straight to the window.
        /// </summary>
        [KernelFunction]
        [Description("Megnyitja a folyószámla (karton) részletező ablakot egy adott főkönyvi számlaszámhoz")]
        public void OpenAccountDetails([Description("A megnyitandó számla száma (pl. 311, 454)")] string accountNumber)
        {
            // A UI szálon futtatjuk a parancsot
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke is synchronous, so the calling kernel thread waits until the
                // window is shown or the modal error box is dismissed.
                try
                {
                    var window = new AccountDetailsWindowView(_databasePath, accountNumber, "", accountNumber);
                    window.Show();
                    // Show alone may leave the new window behind others; Activate brings it to the
                    // front.
                    window.Activate();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Hiba az ablak megnyitása közben: {ex.Message}", "AI Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Takes the internal id directly, with no lookup, so a nonexistent id is handed to the
        /// window as is.
        /// </summary>
        [KernelFunction]
        [Description("Megnyitja a bizonylat részletező ablakot egy adott bizonylat ID alapján")]
        public void OpenDocumentDetails([Description("A bizonylat belső azonosítója (BizID)")] int bizID)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    var window = new DocumentDetailsView(_databasePath, bizID);
                    window.Show();
                    window.Activate();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Hiba a bizonylat ablak megnyitása közben: {ex.Message}", "AI Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        [KernelFunction]
        [Description("Megnyitja a bizonylat részletező ablakot egy adott bizonylatszám alapján")]
        public void OpenDocumentDetailsByNumber([Description("A bizonylatszám (pl. BIZ-2024/001)")] string documentNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Null or whitespace-only input ends here with an information box, before any
                    // database connection is opened.
                    if (string.IsNullOrWhiteSpace(documentNumber))
                    {
                        MessageBox.Show("Adja meg a keresett bizonylatszámot.", "AI Navigáció", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Trimming lets " BIZ-2024/001 " match a stored "BIZ-2024/001"; the trimmed
                    // text is also what the not-found message shows.
                    var searchValue = documentNumber.Trim();
                    // Zero serves as the not-found marker, so a row whose bizid is zero or
                    // negative is reported as not found as well.
                    int bizId = 0;

                    // Keressük a bizID-t az adatbázisban
                    using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_databasePath))
                    using (var cmd = connection.CreateCommand())
                    {
                        // Exact, case-sensitive equality on bizszam; if several rows share the
                        // number, LIMIT 1 returns just one of them, and without ORDER BY which one
                        // is not fixed.
                        cmd.CommandText = "SELECT bizid FROM auditxml_bizonylatok WHERE bizszam = ? LIMIT 1";
                        SqlParameterBindingHelper.AddStringParameter(cmd, searchValue);
                        
                        // ExecuteScalar yields null when no row matches and DBNull when the column
                        // is NULL; both leave bizId at 0. A value outside the int range makes
                        // Convert.ToInt32 throw OverflowException, which ends in the error box.
                        var result = cmd.ExecuteScalar();
                        if (result != null && result != System.DBNull.Value)
                        {
                            bizId = System.Convert.ToInt32(result);
                        }
                    }

                    // The connection is already disposed here, so the window opens its own access
                    // through the path.
                    if (bizId > 0)
                    {
                        var window = new DocumentDetailsView(_databasePath, bizId);
                        window.Show();
                        window.Activate();
                    }
                    else
                    {
                        MessageBox.Show($"Nem található bizonylat ezzel a számmal: {searchValue}", "AI Navigáció", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show($"Hiba a bizonylat keresése közben: {ex.Message}", "AI Hiba", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            });
        }

        [KernelFunction]
        [Description("Megnyitja a partner részletező ablakot egy adott partnerkód alapján")]
        public void OpenPartnerDetails([Description("Partner kódja")] string partnerCode)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Opening by code supplies no name; the window receives an empty string for
                    // it.
                    string partnerName = ""; 
                    
                    var window = new PartnerDetailsWindowView(_databasePath, partnerCode, partnerName);
                    window.Show();
                    window.Activate();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Hiba a partner ablak megnyitása közben: {ex.Message}", "AI Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        [KernelFunction]
        [Description("Megnyitja a partner részletező ablakot név alapján keresve")]
        public void OpenPartnerDetailsByName([Description("Partner neve (vagy részlet)")] string partnerNameFragment)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Blank input stops here, as in the document-number lookup, before any query
                    // runs.
                    if (string.IsNullOrWhiteSpace(partnerNameFragment))
                    {
                        System.Windows.MessageBox.Show("Adja meg a keresett partner nevét vagy névrészletét.", "AI Navigáció", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    // Both the code and the name found by the query are passed on, unlike
                    // OpenPartnerDetails, which has only a code.
                    var nameSearch = partnerNameFragment.Trim();
                    string foundKod = "";
                    string foundName = "";

                    using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(_databasePath))
                    using (var cmd = connection.CreateCommand())
                    {
                        // ILIKE makes the match case-insensitive, and ESCAPE '!' makes '!' the
                        // escape character for the bound pattern, so the escaping done by
                        // BuildContainsLikePattern and this clause have to agree. With several
                        // matching names and no ORDER BY, which partner LIMIT 1 returns is not
                        // fixed.
                        cmd.CommandText = "SELECT kod, nev FROM auditxml_partnerek WHERE nev ILIKE ? ESCAPE '!' LIMIT 1";
                        SqlParameterBindingHelper.AddStringParameter(cmd, SqlParameterBindingHelper.BuildContainsLikePattern(nameSearch));

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                foundKod = reader.GetString(0);
                                foundName = reader.GetString(1);
                            }
                        }
                    }

                    // An empty code, whether from no row or from a row with an empty kod, counts
                    // as not found.
                    if (!string.IsNullOrEmpty(foundKod))
                    {
                        var window = new PartnerDetailsWindowView(_databasePath, foundKod, foundName);
                        window.Show();
                        window.Activate();
                    }
                    else
                    {
                        MessageBox.Show($"Nem található partner ezzel a névvel: {nameSearch}", "AI Navigáció", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show($"Hiba a partner keresése közben: {ex.Message}", "AI Hiba", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            });
        }

        [KernelFunction]
        [Description("Megnyitja a Céginformációs ablakot egy adott adószám alapján - Cégjelző API adatokat jelenít meg (cégadatok, pénzügyi adatok, vezetés, bankadatok, NAV státusz stb.)")]
        public void ShowCompanyInfo([Description("Adószám (8 vagy 11 jegyű, pl. 12345678 vagy 12345678-1-23)")] string taxNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only emptiness is checked; the cleaned value drops spaces but keeps hyphens,
                // e.g. " 1234 5678-1-23 " becomes "12345678-1-23", and a string of any length
                // reaches the window.
                try
                {
                    // Adószám validálás (egyszerű ellenőrzés)
                    if (string.IsNullOrWhiteSpace(taxNumber))
                    {
                        MessageBox.Show("Kérlek adj meg egy adószámot!", "AI Navigáció", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Tisztított adószám (szóközök eltávolítása)
                    taxNumber = taxNumber.Trim().Replace(" ", "");

                    // Céginformációs ablak megnyitása
                    var window = new CompanyInfoWindow(taxNumber);
                    // The window gets only the tax number and no database path, unlike the other
                    // windows opened here.
                    window.Show();
                    window.Activate();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Hiba a céginformációs ablak megnyitása közben: {ex.Message}", "AI Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Accepts up to three field/operator/value triples; the parameter defaults are what the
        /// model sees when it leaves an argument out.
        /// </summary>
        [KernelFunction]
        [Description("Megnyitja az Általános Lekérdező (QueryBuilder) ablakot előre definiált feltételekkel. Használd ezt komplex keresésekhez, amikor a felhasználó több feltételnek is megfelelő adatokat szeretne látni.")]
        public void OpenQueryBuilder(
            [Description("Adatforrás típusa: 'AuditXML' (könyvelési adatok) vagy 'NAV' (NAV Online számlák). Alapértelmezett: AuditXML")] 
            string dataSource = "AuditXML",
            [Description("Mező neve, amin szűrni szeretnél (pl. 'partner_nev', 'invoice_number', 'osszeg', 'biz_datum'). Ha nincs feltétel, hagyd üresen.")] 
            string fieldName1 = "", 
            [Description("Operátor az első feltételhez: 'Equals', 'Contains', 'GreaterThan', 'LessThan', 'GreaterOrEqual', 'LessOrEqual', 'StartsWith', 'EndsWith', 'In'. Alapértelmezett: Contains")] 
            string operator1 = "Contains", 
            [Description("Keresett érték az első feltételhez")] 
            string value1 = "",
            [Description("Második mező neve (opcionális)")] 
            string fieldName2 = "", 
            [Description("Operátor a második feltételhez")] 
            string operator2 = "Contains", 
            [Description("Keresett érték a második feltételhez")] 
            string value2 = "",
            [Description("Harmadik mező neve (opcionális)")] 
            string fieldName3 = "", 
            [Description("Operátor a harmadik feltételhez")] 
            string operator3 = "Contains", 
            [Description("Keresett érték a harmadik feltételhez")] 
            string value3 = "", 
            [Description("Automatikusan futtassa le a lekérdezést? true/false. Alapértelmezett: true")] 
            bool autoRun = true)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The data source name is matched case-insensitively: "nav" maps to NAVFull,
                // "nav_header" to NAVHeader, and any unrecognised name falls back to AuditXML. A
                // null dataSource throws and ends in the error box.
                try
                {
                    // Paraméterek összeállítása
                    var dataSourceType = dataSource.ToUpperInvariant() switch
                    {
                        "NAV" or "NAVFULL" or "NAV_FULL" => NortaLio.Models.DataSourceType.NAVFull,
                        "NAVHEADER" or "NAV_HEADER" => NortaLio.Models.DataSourceType.NAVHeader,
                        "AUDITXML" or "AUDIT_XML" => NortaLio.Models.DataSourceType.AuditXML,
                        _ => NortaLio.Models.DataSourceType.AuditXML
                    };

                    // Conditions starts empty and is filled in the order 1, 2, 3, so if only the
                    // second triple is complete the list holds one entry.
                    var parameters = new QueryBuilderParameters
                    {
                        DataSource = dataSourceType,
                        Conditions = new System.Collections.Generic.List<QueryBuilderConditionParameter>(),
                        AutoRun = autoRun
                    };

                    // Első feltétel (ha van)
                    if (!string.IsNullOrWhiteSpace(fieldName1) && !string.IsNullOrWhiteSpace(value1))
                    {
                        // A condition is added only when both its field and its value are
                        // non-blank; a field given with a blank value is dropped silently.
                        parameters.Conditions.Add(new QueryBuilderConditionParameter
                        {
                            FieldColumnName = fieldName1,
                            OperatorType = ParseOperatorType(operator1),
                            Value = value1
                        });
                    }

                    // Második feltétel (ha van)
                    if (!string.IsNullOrWhiteSpace(fieldName2) && !string.IsNullOrWhiteSpace(value2))
                    {
                        // Same rule as the first condition; the operator string goes through
                        // ParseOperatorType independently.
                        parameters.Conditions.Add(new QueryBuilderConditionParameter
                        {
                            FieldColumnName = fieldName2,
                            OperatorType = ParseOperatorType(operator2),
                            Value = value2
                        });
                    }

                    // Harmadik feltétel (ha van)
                    if (!string.IsNullOrWhiteSpace(fieldName3) && !string.IsNullOrWhiteSpace(value3))
                    {
                        // Third and last slot; more than three conditions cannot be passed through
                        // this function.
                        parameters.Conditions.Add(new QueryBuilderConditionParameter
                        {
                            FieldColumnName = fieldName3,
                            OperatorType = ParseOperatorType(operator3),
                            Value = value3
                        });
                    }

                    // QueryBuilder ablak megnyitása paraméterekkel
                    var window = new QueryBuilderWindowView(_databasePath, parameters);
                    // Whether the query runs at once depends on AutoRun inside the parameters, not
                    // on anything done here.
                    window.Show();
                    window.Activate();
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Hiba a QueryBuilder megnyitása közben: {ex.Message}", "AI Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// String operátor konvertálása OperatorType enum-ra
        /// </summary>
        private OperatorType ParseOperatorType(string operatorString)
        {
            // Matching is case-insensitive after lowercasing, e.g. "GreaterOrEqual" becomes
            // "greaterorequal" and maps to GreaterOrEqual. Unknown text such as "Gt" silently
            // becomes Contains, and a null string throws in the caller's try, ending in its error
            // box. It also accepts operators that the parameter descriptions do not list, such as
            // NotEquals, Like and IsNull.
            return operatorString.ToLower() switch
            {
                "equals" => OperatorType.Equals,
                "notequals" => OperatorType.NotEquals,
                "lessthan" => OperatorType.LessThan,
                "lessorequal" => OperatorType.LessOrEqual,
                "greaterthan" => OperatorType.GreaterThan,
                "greaterorequal" => OperatorType.GreaterOrEqual,
                "like" => OperatorType.Like,
                "notlike" => OperatorType.NotLike,
                "startswith" => OperatorType.StartsWith,
                "endswith" => OperatorType.EndsWith,
                "contains" => OperatorType.Contains,
                "isnull" => OperatorType.IsNull,
                "isnotnull" => OperatorType.IsNotNull,
                "in" => OperatorType.In,
                "notin" => OperatorType.NotIn,
                _ => OperatorType.Contains
            };
        }
    }
}
