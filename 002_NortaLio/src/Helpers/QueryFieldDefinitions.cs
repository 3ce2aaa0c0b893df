/*
 * Supplies the field catalogues offered by the query field-adding window for three data sources:
 * the audit XML view, the line-level NAV invoice view and the NAV invoice header view. Each public
 * method builds a new list of QueryField entries. An entry names a view column, its display and
 * Excel labels and its data type, and some entries add a summing mode or a value picker. The
 * pickers are QueryFieldLookupDefinition objects built once in static fields, either from a SQL
 * query string or from fixed rows made by CreateStaticLookupRow. One picker object is shared by
 * every field that refers to it. The factories only fill in definitions and run no SQL themselves.
 */
using System.Collections.Generic;
using NortaLio.Models;

namespace NortaLio.Helpers
{
    /// <summary>
    /// Stateless static holder. Its only data are the static readonly picker definitions, set once
    /// during type initialization and then handed out by reference from the Get...Fields methods.
    /// Static field initializers run in the order they are written, so a factory called from one of
    /// them must not read a static field declared further down, or it would see null. The factories
    /// here read only their arguments and literals, so the order of the fields below does not
    /// matter as the code stands.
    /// </summary>
    public static class QueryFieldDefinitions
    {
        /// <summary>
        /// Picker for the naplo_kod audit field. It lists the rows of auditxml_naplok, so only
        /// journal codes present in that table are offered, each shown next to its name. The value
        /// copied into the condition comes from the kod column, which matches the integer code the
        /// field filters on.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NaploKodLookupDefinition =
            CreateNaploLookupDefinition("kod", "Napló kiválasztása");

        /// <summary>
        /// Picker for the idoszak_kod audit field. It is built like the journal picker but reads
        /// auditxml_idoszakok, and the condition receives the kod value of the chosen period.
        /// Renaming kod in that table would break both the query text and the value column, since
        /// both spell it out.
        /// </summary>
        private static readonly QueryFieldLookupDefinition IdoszakKodLookupDefinition =
            CreateIdoszakLookupDefinition("kod", "Időszak kiválasztása");

        /// <summary>
        /// Account-number picker shared by three audit fields: tszamla, kszamla and the combined
        /// tszamla_vagy_kszamla. Its value column is tkod, so choosing a row puts the account
        /// number, not its name, into the condition. Because one object serves all three fields, a
        /// property changed on it at runtime would change the picker of each of them.
        /// </summary>
        private static readonly QueryFieldLookupDefinition SzamlaLookupDefinition =
            CreateSzamlaLookupDefinition("tkod", "Számlaszám kiválasztása");

        /// <summary>
        /// Runs the same auditxml_szamlaszamok query and shows the same columns as the
        /// account-number picker, but takes the picked value from nev. It serves tszamla_nev and
        /// kszamla_nev, which hold account names. It is a separate instance from
        /// SzamlaLookupDefinition, so the two can carry different value columns and titles without
        /// affecting each other.
        /// </summary>
        private static readonly QueryFieldLookupDefinition SzamlaNevLookupDefinition =
            CreateSzamlaLookupDefinition("nev", "Számlanév kiválasztása");

        /// <summary>
        /// The partner pickers all run one auditxml_partnerek query ordered by name and differ only
        /// in value column and title. This one takes kod, which the query selects but which is not
        /// among the visible columns. The user therefore picks by name, tax numbers or email, while
        /// the partner_kod condition receives the hidden code of that row.
        /// </summary>
        private static readonly QueryFieldLookupDefinition PartnerKodLookupDefinition =
            CreatePartnerLookupDefinition("kod", "Partner kód kiválasztása");

        /// <summary>
        /// Partner picker whose value is the adoszam column, used by the partner_adoszam field. The
        /// query does not filter out partners without a tax number, so such rows still appear, and
        /// picking one hands over whatever empty or missing value the row holds.
        /// </summary>
        private static readonly QueryFieldLookupDefinition PartnerAdoszamLookupDefinition =
            CreatePartnerLookupDefinition("adoszam", "Partner adószám kiválasztása");

        /// <summary>
        /// Partner picker whose value is euadoszam, used by partner_euadoszam. It shows the same
        /// rows and columns as the other partner pickers. Only the column copied into the condition
        /// changes, so a partner with no EU tax number behaves as described for the adoszam picker.
        /// </summary>
        private static readonly QueryFieldLookupDefinition PartnerEuAdoszamLookupDefinition =
            CreatePartnerLookupDefinition("euadoszam", "Partner EU adószám kiválasztása");

        /// <summary>
        /// Partner picker whose value is email, used by partner_email. Like the other partner
        /// pickers it is searchable on name, both tax numbers and email, so a user can find an
        /// address by typing the partner's name.
        /// </summary>
        private static readonly QueryFieldLookupDefinition PartnerEmailLookupDefinition =
            CreatePartnerLookupDefinition("email", "Partner email kiválasztása");

        /// <summary>
        /// Picker for the audit afakulcs field. Its rows are the distinct non-empty VAT key values
        /// already present in auditxml_tetelek rather than a fixed list. The offered keys therefore
        /// follow whatever data has been imported.
        /// </summary>
        private static readonly QueryFieldLookupDefinition AFAKulcsLookupDefinition =
            CreateAFAKulcsLookupDefinition("afakulcs", "ÁFA kulcs kiválasztása");

        /// <summary>
        /// Recorder picker whose value is kod, used by rogzito_kod. It reads auditxml_rogzitok and
        /// shows code and name in a combo box.
        /// </summary>
        private static readonly QueryFieldLookupDefinition RogzitoKodLookupDefinition =
            CreateRogzitoLookupDefinition("kod", "Rögzítő kód kiválasztása");

        /// <summary>
        /// Recorder picker built from the same query as the code picker, but the condition receives
        /// nev. It is used by rogzito_nev, so the value column has to match the names stored in
        /// that field, not the codes.
        /// </summary>
        private static readonly QueryFieldLookupDefinition RogzitoNevLookupDefinition =
            CreateRogzitoLookupDefinition("nev", "Rögzítő név kiválasztása");

        /// <summary>
        /// Picker for egyeb1. Its values are read from the egyeb1 column of auditxml_tetelek,
        /// trimmed and de-duplicated, while the field itself filters the v_auditxml_teljes view.
        /// The column name passed here is inserted into the SQL text, so it must be an existing
        /// column of auditxml_tetelek.
        /// </summary>
        private static readonly QueryFieldLookupDefinition Egyeb1LookupDefinition =
            CreateAuditXmlFreeTextLookupDefinition("egyeb1", "Egyéb 1 kiválasztása", "Egyéb 1");

        /// <summary>
        /// Picker for egyeb2, built the same way from the egyeb2 column. Its display name "Egyéb 2"
        /// becomes both the column header and, lower-cased, part of the search placeholder.
        /// </summary>
        private static readonly QueryFieldLookupDefinition Egyeb2LookupDefinition =
            CreateAuditXmlFreeTextLookupDefinition("egyeb2", "Egyéb 2 kiválasztása", "Egyéb 2");

        /// <summary>
        /// Picker for egyeb3, built the same way from the egyeb3 column. It is a separate instance
        /// from the two others, so each free-text field carries its own query.
        /// </summary>
        private static readonly QueryFieldLookupDefinition Egyeb3LookupDefinition =
            CreateAuditXmlFreeTextLookupDefinition("egyeb3", "Egyéb 3 kiválasztása", "Egyéb 3");

        /// <summary>
        /// Fixed picker with no Query: three rows are built in code, each keyed by code with a
        /// Hungarian description in name. Choosing one puts its code into the condition, so these
        /// codes must match the text stored in the invoice_operation column. A stored value not
        /// listed here is never offered by the picker. It is shared by the line-level and
        /// header-level NAV catalogues.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NAVInvoiceOperationLookupDefinition = new()
        {
            StaticRows =
            [
                CreateStaticLookupRow(("code", "CREATE"), ("name", "Adatszolgáltatás eredeti számláról")),
                CreateStaticLookupRow(("code", "MODIFY"), ("name", "Adatszolgáltatás az eredeti számlát módosító okiratról")),
                CreateStaticLookupRow(("code", "STORNO"), ("name", "Adatszolgáltatás az eredeti számla érvénytelenítéséről"))
            ],
            ValueColumnName = "code",
            VisibleColumnNames = ["code", "name"],
            VisibleColumnDisplayNames = ["Kód", "Leírás"],
            UiMode = QueryFieldLookupUiMode.ComboBox,
            Title = "Számla művelet kiválasztása",
            AllowMultiSelectForIn = true,
            SearchColumns = ["code", "name"],
            SearchPlaceholder = "Keresés számla művelet típusra"
        };

        /// <summary>
        /// Fixed picker for invoice_appearance with four code and description rows. Its settings
        /// other than the rows, including the title and search text, are set exactly as in the
        /// operation picker above, and it is likewise shared between both NAV catalogues.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NAVInvoiceAppearanceTypeLookupDefinition = new()
        {
            StaticRows =
            [
                CreateStaticLookupRow(("code", "PAPER"), ("name", "Papír alapú számla")),
                CreateStaticLookupRow(("code", "ELECTRONIC"), ("name", "Elektronikus formában előállított, nem EDI számla")),
                CreateStaticLookupRow(("code", "EDI"), ("name", "EDI számla")),
                CreateStaticLookupRow(("code", "UNKNOWN"), ("name", "A szoftver nem képes azonosítani vagy a kiállításkor nem ismert"))
            ],
            ValueColumnName = "code",
            VisibleColumnNames = ["code", "name"],
            VisibleColumnDisplayNames = ["Kód", "Leírás"],
            UiMode = QueryFieldLookupUiMode.ComboBox,
            Title = "Számla művelet kiválasztása",
            AllowMultiSelectForIn = true,
            SearchColumns = ["code", "name"],
            SearchPlaceholder = "Keresés számla művelet típusra"
        };

        /// <summary>
        /// Fixed picker for invoice_category with three code and description rows. The condition
        /// receives the code column, and searching covers both the code and the description text.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NAVInvoiceCategoryTypeLookupDefinition = new()
        {
            StaticRows =
            [
                CreateStaticLookupRow(("code", "NORMAL"), ("name", "Normál (nem egyszerűsített és nem gyűjtő) számla")),
                CreateStaticLookupRow(("code", "SIMPLIFIED"), ("name", "Egyszerűsített számla")),
                CreateStaticLookupRow(("code", "AGGREGATE"), ("name", "Gyűjtőszámla"))
            ],
            ValueColumnName = "code",
            VisibleColumnNames = ["code", "name"],
            VisibleColumnDisplayNames = ["Kód", "Leírás"],
            UiMode = QueryFieldLookupUiMode.ComboBox,
            Title = "Számla művelet kiválasztása",
            AllowMultiSelectForIn = true,
            SearchColumns = ["code", "name"],
            SearchPlaceholder = "Keresés számla művelet típusra"
        };

        /// <summary>
        /// Fixed picker for the source field with five code and description rows. Since the list
        /// lives in code, a new source code would appear in the picker only after a row is added
        /// here.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NAVInvoiceSourceTypeLookupDefinition = new()
        {
            StaticRows =
            [
                CreateStaticLookupRow(("code", "WEB"), ("name", "Webes adatszolgáltatás")),
                CreateStaticLookupRow(("code", "XML"), ("name", "Kézi XML feltöltés")),
                CreateStaticLookupRow(("code", "MGM"), ("name", "Gép-gép adatkapcsolati adatszolgáltatás")),
                CreateStaticLookupRow(("code", "OPG"), ("name", "Online pénztárgépes adatszolgáltatás")),
                CreateStaticLookupRow(("code", "OSZ"), ("name", "NAV online számlázó"))
            ],
            ValueColumnName = "code",
            VisibleColumnNames = ["code", "name"],
            VisibleColumnDisplayNames = ["Kód", "Leírás"],
            UiMode = QueryFieldLookupUiMode.ComboBox,
            Title = "Számla művelet kiválasztása",
            AllowMultiSelectForIn = true,
            SearchColumns = ["code", "name"],
            SearchPlaceholder = "Keresés számla művelet típusra"
        };

        /// <summary>
        /// Direction picker built by CreateNAVInvoiceDirectionLookupDefinition with code as the
        /// value column. It is used by invoice_direction in both NAV catalogues.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NAVInvoiceDirectionLookupDefinition =
            CreateNAVInvoiceDirectionLookupDefinition("code", "Számla irány kiválasztása");

        /// <summary>
        /// The NAV partner pickers all run the same de-duplicating query over the supplier and
        /// customer columns of nav_invoice and differ only in value column and title. This one
        /// hands over tax_number and serves both supplier_tax_number and customer_tax_number. A
        /// partner bought from and sold to therefore appears only once.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerTaxNumberLookupDefinition =
            CreateNavPartnerLookupDefinition("tax_number", "Partner adószám alapján");

        /// <summary>
        /// NAV partner picker whose value is name, serving supplier_name and customer_name. The
        /// name returned by the query is already trimmed, so the picked value has no leading or
        /// trailing spaces even when the stored invoice name has them.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerNameLookupDefinition =
            CreateNavPartnerLookupDefinition("name", "Partner név alapján");

        /// <summary>
        /// NAV partner picker whose value is group_member_tax_number, serving the supplier and
        /// customer group-member tax number fields.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerGroupMemberTaxNumberLookupDefinition =
            CreateNavPartnerLookupDefinition("group_member_tax_number", "Partner csoporttag adószám alapján");

        /// <summary>
        /// NAV partner picker whose value is postal_code, serving both postal code fields. One
        /// postal code shared by several partners shows up once per distinct partner row, so the
        /// same value can appear several times in the list.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerPostalCodeLookupDefinition =
            CreateNavPartnerLookupDefinition("postal_code", "Partner irányítószám alapján");

        /// <summary>
        /// NAV partner picker whose value is country_code, serving both country code fields. As
        /// with postal codes, the list has one row per distinct partner, not one per country.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerCountryCodeLookupDefinition =
            CreateNavPartnerLookupDefinition("country_code", "Partner országkód alapján");

        /// <summary>
        /// NAV partner picker whose value is city, serving both city fields. The query compares
        /// cities by lower-cased, trimmed text when de-duplicating but returns the city as stored
        /// in the kept row.
        /// </summary>
        private static readonly QueryFieldLookupDefinition NavPartnerCityLookupDefinition =
            CreateNavPartnerLookupDefinition("city", "Partner város alapján");

        /// <summary>
        /// Builds one fixed picker row from key and value pairs, such as ("code", "CREATE") and
        /// ("name", …). The keys must match the picker's ValueColumnName, VisibleColumnNames and
        /// SearchColumns, since those refer to row values by these names.
        /// </summary>
        private static QueryFieldLookupStaticRow CreateStaticLookupRow(params (string Key, object? Value)[] values)
        {
            // Relies on a newly created row already holding a Values collection, because nothing
            // here creates one.
            var row = new QueryFieldLookupStaticRow();
            // Pairs are applied in argument order. With no arguments the loop does nothing and an
            // empty row is returned.
            foreach (var (key, value) in values)
            {
                // Writes through the indexer rather than an add call. If Values is a dictionary, a
                // key given twice therefore ends with the later value instead of throwing.
                row.Values[key] = value;
            }

            // Each call returns a new row object, so rows are never shared between pickers even
            // when their contents match.
            return row;
        }

        /// <summary>
        /// Builds the journal picker from auditxml_naplok. The result uses kod as the value column
        /// and a fixed title, and it is shown as a combo box with multi-select allowed for the IN
        /// condition.
        /// </summary>
        private static QueryFieldLookupDefinition CreateNaploLookupDefinition(string valueColumnName, string title)
        {
            // The query orders by kod, so the combo box lists journals in code order. Search
            // matches either the code or the name, and the picked value is the journal code.
            return new QueryFieldLookupDefinition
            {
                Query = @"select kod, nev from auditxml_naplok order by kod",
                ValueColumnName = "kod",
                VisibleColumnNames = new List<string> { "kod", "nev" },
                VisibleColumnDisplayNames = new List<string> { "Kód", "Név" },
                Title = "Napló kiválasztása",
                UiMode = QueryFieldLookupUiMode.ComboBox,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "kod", "nev" },
                SearchPlaceholder = "Keresés napló kódra vagy névre"
            };
        }

        /// <summary>
        /// Builds the period picker from auditxml_idoszakok. It has the same shape as the journal
        /// picker: value from kod, code and name visible, combo-box display and multi-select for
        /// IN.
        /// </summary>
        private static QueryFieldLookupDefinition CreateIdoszakLookupDefinition(string valueColumnName, string title)
        {
            // Rows come in kod order, and the headers "Kód" and "Név" line up by position with the
            // visible columns kod and nev, so both lists must keep the same length and order.
            return new QueryFieldLookupDefinition
            {
                Query = @"select kod, nev from auditxml_idoszakok order by kod",
                ValueColumnName = "kod",
                VisibleColumnNames = new List<string> { "kod", "nev" },
                VisibleColumnDisplayNames = new List<string> { "Kód", "Név" },
                Title = "Időszak kiválasztása",
                UiMode = QueryFieldLookupUiMode.ComboBox,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "kod", "nev" },
                SearchPlaceholder = "Keresés időszak kódra vagy névre"
            };
        }

        /// <summary>
        /// Builds an account picker over auditxml_szamlaszamok. Only the value column and title
        /// vary between callers: tkod for account numbers and nev for account names.
        /// </summary>
        private static QueryFieldLookupDefinition CreateSzamlaLookupDefinition(string valueColumnName, string title)
        {
            // UiMode is not set here, so these pickers keep whatever default
            // QueryFieldLookupDefinition gives it, unlike the journal, period and recorder
            // pickers, which ask for a combo box. The visible columns and their two headers pair
            // up by position.
            return new QueryFieldLookupDefinition
            {
                Query = @"select tkod, nev from auditxml_szamlaszamok order by tkod",
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "tkod", "nev" },
                VisibleColumnDisplayNames = new List<string> { "Számlaszám", "Megnevezés" },
                Title = title,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "tkod", "nev" },
                SearchPlaceholder = "Keresés számlaszámra vagy névre"
            };
        }

        /// <summary>
        /// Builds a partner picker over auditxml_partnerek. The caller chooses which column
        /// supplies the value: kod, adoszam, euadoszam or email. All four come from the same
        /// selected row.
        /// </summary>
        private static QueryFieldLookupDefinition CreatePartnerLookupDefinition(string valueColumnName, string title)
        {
            // The query selects kod even though it is not shown, because the kod picker takes its
            // value from it. Removing kod from the select list would leave that picker without its
            // value column. Rows are ordered by partner name, and UiMode keeps its default here
            // too.
            return new QueryFieldLookupDefinition
            {
                Query = @"select kod, nev, adoszam, euadoszam, email from auditxml_partnerek order by nev",
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "nev", "adoszam", "euadoszam", "email" },
                VisibleColumnDisplayNames = new List<string> { "Név", "Adószám", "EU adószám", "Email" },
                Title = title,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "nev", "adoszam", "euadoszam", "email" },
                SearchPlaceholder = "Keresés partner névre, adószámra, EU adószámra vagy emailre"
            };
        }

        /// <summary>
        /// Builds the VAT key picker from the values found in auditxml_tetelek rather than from a
        /// fixed list, so only keys that occur in imported items are offered.
        /// </summary>
        private static QueryFieldLookupDefinition CreateAFAKulcsLookupDefinition(string valueColumnName, string title)
        {
            // The query uses distinct and treats null and the empty string alike through coalesce.
            // For example, stored values "27", "27", null and "" produce the single row "27". No
            // trimming is done, so values differing only by spaces stay separate rows.
            return new QueryFieldLookupDefinition
            {
                Query = @"select distinct afakulcs from auditxml_tetelek where coalesce(afakulcs, '') <> '' order by afakulcs",
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "afakulcs" },
                VisibleColumnDisplayNames = new List<string> { "ÁFA kulcs" },
                Title = title,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "afakulcs" },
                SearchPlaceholder = "Keresés ÁFA kulcsra"
            };
        }

        /// <summary>
        /// Builds a recorder picker over auditxml_rogzitok, with the value column chosen by the
        /// caller: kod for rogzito_kod and nev for rogzito_nev.
        /// </summary>
        private static QueryFieldLookupDefinition CreateRogzitoLookupDefinition(string valueColumnName, string title)
        {
            // Rows come in kod order and are shown in a combo box. Search covers both code and
            // name, so typing a name also finds the row whose code is then handed to the kod
            // picker.
            return new QueryFieldLookupDefinition
            {
                Query = @"select kod, nev from auditxml_rogzitok order by kod",
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "kod", "nev" },
                VisibleColumnDisplayNames = new List<string> { "Kód", "Név" },
                Title = title,
                AllowMultiSelectForIn = true,
                UiMode = QueryFieldLookupUiMode.ComboBox,
                SearchColumns = new List<string> { "kod", "nev" },
                SearchPlaceholder = "Keresés rögzítő kódra vagy névre"
            };
        }

        /// <summary>
        /// Builds a picker for a free-text column of auditxml_tetelek. columnName picks the column,
        /// title is the window title, and displayName is both the single column header and the
        /// basis of the search prompt.
        /// </summary>
        private static QueryFieldLookupDefinition CreateAuditXmlFreeTextLookupDefinition(string columnName, string title, string displayName)
        {
            // columnName is inserted twice into the SQL text: once in the select and once in the
            // filter. Values are trimmed before distinct, and blank or null values are dropped.
            // For egyeb1, stored "  A1 ", "A1" and "   " give one row "A1". The result is aliased
            // as value, which is why ValueColumnName and SearchColumns say value. The placeholder
            // lower-cases displayName, so "Egyéb 1" gives "Keresés egyéb 1 értékre".
            return new QueryFieldLookupDefinition
            {
                Query = $@"select distinct trim({columnName}) as value from auditxml_tetelek where coalesce(trim({columnName}), '') <> '' order by value",
                ValueColumnName = "value",
                VisibleColumnNames = new List<string> { "value" },
                VisibleColumnDisplayNames = new List<string> { displayName },
                Title = title,
                UiMode = QueryFieldLookupUiMode.ComboBox,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "value" },
                SearchPlaceholder = $"Keresés {displayName.ToLower()} értékre"
            };
        }

        /// <summary>
        /// Az auditxml_import tesztelések érdekében a query mező-hozzáadó ablak fül - mező lehetőségek meghatározása
        /// </summary>
        public static List<QueryField> GetAuditXmlFields()
        {
            // A new list and new QueryField objects are created on every call, so callers may
            // change or reorder them freely. The lookup definitions they point to are the shared
            // static instances, however, so changes to those are seen by every list. The amount
            // columns osszeg, devosszeg and afaalap are marked AggregateMode.Sum, and other
            // columns carry no aggregate mode.
            return new List<QueryField>
                {
                    new()
                    {
                        // Each entry here filters the v_auditxml_teljes view by ColumnName, so
                        // that name must exist in the view. DataType should match the column's
                        // type, since it is the only type information the entry carries.
                        // ExcelFieldName repeats DisplayName without its leading emoji. The
                        // tszamla_vagy_kszamla entry further down is the only one here with
                        // ConditionColumnNames listing two real columns. It turns off relational
                        // operators and reuses the account-number picker.
                        TableName = "v_auditxml_teljes",
                        ColumnName = "bizszam",
                        DisplayName = "📄 Bizonylatszám",
                        ExcelFieldName = "Bizonylatszám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "biz_datum",
                        DisplayName = "📅 Bizonylat dátuma",
                        ExcelFieldName = "Bizonylat dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "megrsz",
                        DisplayName = "🔢 Megrendelés szám",
                        ExcelFieldName = "Megrendelés szám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "naplo_kod",
                        DisplayName = "📓 Napló kód",
                        ExcelFieldName = "Napló kód",
                        DataType = FieldDataType.Integer,
                        LookupDefinition = NaploKodLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "naplo_nev",
                        DisplayName = "📓 Napló név",
                        ExcelFieldName = "Napló név",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "idoszak_kod",
                        DisplayName = "📆 Időszak kód",
                        ExcelFieldName = "Időszak kód",
                        DataType = FieldDataType.Integer,
                        LookupDefinition = IdoszakKodLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "idoszak_nev",
                        DisplayName = "📆 Időszak név",
                        ExcelFieldName = "Időszak név",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "origazon",
                        DisplayName = "📋 Eredeti azonosító",
                        ExcelFieldName = "Eredeti azonosító",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "szoveg",
                        DisplayName = "📝 Szöveg",
                        ExcelFieldName = "Szöveg",
                        DataType = FieldDataType.String
                    },
                    new() {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "tszamla_vagy_kszamla",
                        ConditionColumnNames = ["tszamla", "kszamla"],
                        DisplayName = "🔀 Tartozik vagy Követel",
                        ExcelFieldName = "Tartozik vagy Követel",
                        DataType = FieldDataType.String,
                        SupportsRelationalOperators = false,
                        LookupDefinition = SzamlaLookupDefinition

                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "egyeb1",
                        DisplayName = "🧾 Egyéb 1",
                        ExcelFieldName = "Egyéb 1",
                        DataType = FieldDataType.String,
                        LookupDefinition = Egyeb1LookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "egyeb2",
                        DisplayName = "🧾 Egyéb 2",
                        ExcelFieldName = "Egyéb 2",
                        DataType = FieldDataType.String,
                        LookupDefinition = Egyeb2LookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "egyeb3",
                        DisplayName = "🧾 Egyéb 3",
                        ExcelFieldName = "Egyéb 3",
                        DataType = FieldDataType.String,
                        LookupDefinition = Egyeb3LookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "tszamla",
                        DisplayName = "🔢 Tartozik számlaszám",
                        ExcelFieldName = "Tartozik számlaszám",
                        DataType = FieldDataType.String,
                        LookupDefinition = SzamlaLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "kszamla",
                        DisplayName = "🔢 Követel számlaszám",
                        ExcelFieldName = "Követel számlaszám",
                        DataType = FieldDataType.String,
                        LookupDefinition = SzamlaLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "osszeg",
                        DisplayName = "💵 Összeg",
                        ExcelFieldName = "Összeg",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "devosszeg",
                        DisplayName = "💱 Deviza összeg",
                        ExcelFieldName = "Deviza összeg",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "devnem",
                        DisplayName = "💱 Devizanem",
                        ExcelFieldName = "Devizanem",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "afaalap",
                        DisplayName = "📊 ÁFA alap",
                        ExcelFieldName = "ÁFA alap",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "afakulcs",
                        DisplayName = "📊 ÁFA kulcs",
                        ExcelFieldName = "ÁFA kulcs",
                        DataType = FieldDataType.String,
                        LookupDefinition = AFAKulcsLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "sztdatum",
                        DisplayName = "📅 Számla teljesítés",
                        ExcelFieldName = "Számla teljesítés",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "puazo",
                        DisplayName = "🔖 PU azonosító",
                        ExcelFieldName = "PU azonosító",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "teljdatum",
                        DisplayName = "📅 Teljesítés dátuma",
                        ExcelFieldName = "Teljesítés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "fizhatarido",
                        DisplayName = "⏰ Fizetési határidő",
                        ExcelFieldName = "Fizetési határidő",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "rogzitve",
                        DisplayName = "⏱️ Rögzítve",
                        ExcelFieldName = "Rögzítve",
                        DataType = FieldDataType.Timestamp
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "afaev",
                        DisplayName = "📆 ÁFA év",
                        ExcelFieldName = "ÁFA év",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "afahonap",
                        DisplayName = "📆 ÁFA hónap",
                        ExcelFieldName = "ÁFA hónap",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "tszamla_nev",
                        DisplayName = "📒 Tartozik számla név",
                        ExcelFieldName = "Tartozik számla név",
                        DataType = FieldDataType.String,
                        LookupDefinition = SzamlaNevLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "tszamla_tkod",
                        DisplayName = "📒 Tartozik kód",
                        ExcelFieldName = "Tartozik kód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "kszamla_nev",
                        DisplayName = "📗 Követel számla név",
                        ExcelFieldName = "Követel számla név",
                        DataType = FieldDataType.String,
                        LookupDefinition = SzamlaNevLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "kszamla_tkod",
                        DisplayName = "📗 Követel kód",
                        ExcelFieldName = "Követel kód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "partner_kod",
                        DisplayName = "👤 Partner kód",
                        ExcelFieldName = "Partner kód",
                        DataType = FieldDataType.String,
                        LookupDefinition = PartnerKodLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "partner_nev",
                        DisplayName = "👤 Partner név",
                        ExcelFieldName = "Partner név",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "partner_adoszam",
                        DisplayName = "🏢 Partner adószám",
                        ExcelFieldName = "Partner adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = PartnerAdoszamLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "partner_euadoszam",
                        DisplayName = "🇪🇺 Partner EU adószám",
                        ExcelFieldName = "Partner EU adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = PartnerEuAdoszamLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "kapcsolt_partner",
                        DisplayName = "🔗 Kapcsolt partner",
                        ExcelFieldName = "Kapcsolt partner",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "partner_email",
                        DisplayName = "📧 Partner email",
                        ExcelFieldName = "Partner email",
                        DataType = FieldDataType.String,
                        LookupDefinition = PartnerEmailLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "rogzito_kod",
                        DisplayName = "👨‍💼 Rögzítő kód",
                        ExcelFieldName = "Rögzítő kód",
                        DataType = FieldDataType.String,
                        LookupDefinition = RogzitoKodLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_auditxml_teljes",
                        ColumnName = "rogzito_nev",
                        DisplayName = "👨‍💼 Rögzítő név",
                        ExcelFieldName = "Rögzítő név",
                        DataType = FieldDataType.String,
                        LookupDefinition = RogzitoNevLookupDefinition
                    }
                };
        }

        /// <summary>
        /// Builds the invoice direction picker from two fixed rows, INBOUND and OUTBOUND, paired
        /// with Hungarian names. The caller picks the value column, which is code for the one
        /// shared instance.
        /// </summary>
        private static QueryFieldLookupDefinition CreateNAVInvoiceDirectionLookupDefinition(string valueColumnName, string title)
        {
            // Uses StaticRows instead of a Query, so the picker works without touching the
            // database. The row keys code and name must match the visible, value and search column
            // names set below. Headers "Kód" and "Név" pair with them by position.
            return new QueryFieldLookupDefinition
            {
                StaticRows =
                [
                    CreateStaticLookupRow(
                        ("code", "INBOUND"),
                        ("name", "Bejövő")
                    ),
                    CreateStaticLookupRow(
                        ("code", "OUTBOUND"),
                        ("name", "Kimenő")
                    )
                ],
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "code", "name" },
                VisibleColumnDisplayNames = new List<string> { "Kód", "Név" },
                UiMode = QueryFieldLookupUiMode.ComboBox,
                Title = title,
                AllowMultiSelectForIn = true,
                SearchColumns = new List<string> { "code", "name" },
                SearchPlaceholder = "Keresés irány kódra vagy névre"
            };
        }

        /// <summary>
        /// Builds a NAV partner picker whose rows are the distinct partners found on either side of
        /// nav_invoice invoices. Every instance runs the same query, and the caller only chooses
        /// which of the six returned columns supplies the value. It is shown as a popup rather than
        /// a combo box.
        /// </summary>
        private static QueryFieldLookupDefinition CreateNavPartnerLookupDefinition(string valueColumnName, string title)
        {
            // The inner UNION ALL stacks customer and supplier columns into one set, named after
            // the customer columns, and trims the name. row_number then numbers rows within groups
            // that agree on tax number, lower-cased trimmed name, group tax number, postal code,
            // country and lower-cased trimmed city. Keeping rn = 1 leaves one row per group: "ACME
            // Kft" and "acme kft " with equal other columns give one row. Window partitions group
            // nulls together, so partners with a missing postal code still collapse. The same tax
            // number with two postal codes stays as two rows.
            return new QueryFieldLookupDefinition
            {
                Query = @"    SELECT 
      customer_tax_number AS tax_number,
      customer_name AS name,
      customer_group_member_tax_number AS group_member_tax_number,
      customer_postal_code AS postal_code,
      customer_country_code AS country_code,
      customer_city AS city
    FROM (
      SELECT *,
             row_number() OVER (
               PARTITION BY 
                 customer_tax_number,
                 LOWER(TRIM(customer_name)),
                 customer_group_member_tax_number,
                 customer_postal_code,
                 customer_country_code,
                 LOWER(TRIM(customer_city))
               ORDER BY customer_name
             ) AS rn
      FROM (
        SELECT 
          customer_tax_number,
          trim(customer_name) AS customer_name,
          customer_group_member_tax_number,
          customer_postal_code,
          customer_country_code,
          customer_city
        FROM nav_invoice

        UNION ALL

        SELECT 
          supplier_tax_number,
          trim(supplier_name),
          supplier_group_member_tax_number,
          supplier_postal_code,
          supplier_country_code,
          supplier_city
        FROM nav_invoice
      )
    )
    WHERE rn = 1
    ORDER BY customer_name",
                ValueColumnName = valueColumnName,
                VisibleColumnNames = new List<string> { "tax_number", "name", "group_member_tax_number", "postal_code", "country_code", "city" },
                VisibleColumnDisplayNames = new List<string> { "Adószám", "Név", "Csoport tag adószám", "Irányítószám", "Országkód", "Város" },
                UiMode = QueryFieldLookupUiMode.Popup,
                Title = title,
                AllowMultiSelectForIn = true,
                SearchColumns = ["tax_number", "name", "group_member_tax_number", "postal_code", "country_code", "city"],
                SearchPlaceholder = "Keresés partner adatokra"
            };
        }

        /// <summary>
        /// Az nav_invoice_import tesztelések érdekében a query mező-hozzáadó ablak fül - mező lehetőségek meghatározása
        /// </summary>
        public static List<QueryField> GetNavFields()
        {
            // A new list is created on each call over the line-level v_nav_invoice_teljes view.
            // Partner fields use the shared NAV partner pickers, and the code fields use the fixed
            // code lists. Line amounts are marked AggregateMode.Sum, while the invoice-level total
            // columns in this list carry no aggregate mode. GetNavFullFields returns this same
            // list.
            return new List<QueryField>
                {
                    // Számla fejlécinformációk
                    new()
                    {
                        // Each entry here filters v_nav_invoice_teljes by ColumnName, and that
                        // column must exist in the view. Supplier and customer fields of the same
                        // kind share one picker, for example supplier_city and customer_city, so a
                        // picker lists cities from both sides no matter which field opened it.
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_number",
                        DisplayName = "🧾 Számlaszám",
                        ExcelFieldName = "Számlaszám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_direction",
                        DisplayName = "↔️ Irány",
                        ExcelFieldName = "Irány",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceDirectionLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "batch_index",
                        DisplayName = "📦 Batch index",
                        ExcelFieldName = "Batch index",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "tax_number",
                        DisplayName = "🏢 Adószám",
                        ExcelFieldName = "Adószám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "issue_date",
                        DisplayName = "📅 Kiállítás dátuma",
                        ExcelFieldName = "Kiállítás dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "delivery_date",
                        DisplayName = "📅 Teljesítés dátuma",
                        ExcelFieldName = "Teljesítés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "payment_date",
                        DisplayName = "📅 Fizetés dátuma",
                        ExcelFieldName = "Fizetés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "payment_method",
                        DisplayName = "💳 Fizetési mód",
                        ExcelFieldName = "Fizetési mód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "accounting_delivery_date",
                        DisplayName = "📅 Könyvelés teljesítés",
                        ExcelFieldName = "Könyvelés teljesítés",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "original_invoice_number",
                        DisplayName = "🔄 Eredeti számla száma",
                        ExcelFieldName = "Eredeti számla száma",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "modification_index",
                        DisplayName = "🔢 Módosítás sorszám",
                        ExcelFieldName = "Módosítás sorszám",
                        DataType = FieldDataType.Integer
                    },

                    // Beszállító (szállító) adatok
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_name",
                        DisplayName = "🏭 Szállító név",
                        ExcelFieldName = "Szállító név",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerNameLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_tax_number",
                        DisplayName = "🏢 Szállító adószám",
                        ExcelFieldName = "Szállító adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_group_member_tax_number",
                        DisplayName = "🏢 Szállító csoporttag adószám",
                        ExcelFieldName = "Szállító csoporttag adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerGroupMemberTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_city",
                        DisplayName = "🏙️ Szállító város",
                        ExcelFieldName = "Szállító város",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCityLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_postal_code",
                        DisplayName = "📮 Szállító irányítószám",
                        ExcelFieldName = "Szállító irányítószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerPostalCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_country_code",
                        DisplayName = "🌍 Szállító országkód",
                        ExcelFieldName = "Szállító országkód",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCountryCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "supplier_bank_account_number",
                        DisplayName = "🏦 Szállító bankszámlaszám",
                        ExcelFieldName = "Szállító bankszámlaszám",
                        DataType = FieldDataType.String
                    },

                    // Vevő adatok
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_name",
                        DisplayName = "👤 Vevő név",
                        ExcelFieldName = "Vevő név",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerNameLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_tax_number",
                        DisplayName = "🏢 Vevő adószám",
                        ExcelFieldName = "Vevő adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_group_member_tax_number",
                        DisplayName = "🏢 Vevő csoporttag adószám",
                        ExcelFieldName = "Vevő csoporttag adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerGroupMemberTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_city",
                        DisplayName = "🏙️ Vevő város",
                        ExcelFieldName = "Vevő város",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCityLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_postal_code",
                        DisplayName = "📮 Vevő irányítószám",
                        ExcelFieldName = "Vevő irányítószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerPostalCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_country_code",
                        DisplayName = "🌍 Vevő országkód",
                        ExcelFieldName = "Vevő országkód",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCountryCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "customer_vat_status",
                        DisplayName = "📊 Vevő ÁFA státusz",
                        ExcelFieldName = "Vevő ÁFA státusz",
                        DataType = FieldDataType.String
                    },

                    // Számla jellemzők
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_operation",
                        DisplayName = "⚙️ Számla művelet",
                        ExcelFieldName = "Számla művelet",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceOperationLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_category",
                        DisplayName = "📁 Számla kategória",
                        ExcelFieldName = "Számla kategória",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceCategoryTypeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_appearance",
                        DisplayName = "👁️ Számla megjelenés",
                        ExcelFieldName = "Számla megjelenés",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceAppearanceTypeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "source",
                        DisplayName = "📍 Forrás",
                        ExcelFieldName = "Forrás",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceSourceTypeLookupDefinition
                    },

                    // Összesítő összegek HUF-ban
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_net_amount_huf",
                        DisplayName = "💵 Számla nettó (HUF)",
                        ExcelFieldName = "Számla nettó (HUF)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_vat_amount_huf",
                        DisplayName = "💵 Számla ÁFA (HUF)",
                        ExcelFieldName = "Számla ÁFA (HUF)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_gross_amount_huf",
                        DisplayName = "💵 Számla bruttó (HUF)",
                        ExcelFieldName = "Számla bruttó (HUF)",
                        DataType = FieldDataType.Decimal
                    },

                    // Összesítő összegek eredeti devizában
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_net_amount",
                        DisplayName = "💱 Számla nettó (deviza)",
                        ExcelFieldName = "Számla nettó (deviza)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_vat_amount",
                        DisplayName = "💱 Számla ÁFA (deviza)",
                        ExcelFieldName = "Számla ÁFA (deviza)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "invoice_gross_amount",
                        DisplayName = "💱 Számla bruttó (deviza)",
                        ExcelFieldName = "Számla bruttó (deviza)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "currency_code",
                        DisplayName = "💱 Deviza kód",
                        ExcelFieldName = "Deviza kód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "exchange_rate",
                        DisplayName = "💱 Árfolyam",
                        ExcelFieldName = "Árfolyam",
                        DataType = FieldDataType.Decimal
                    },

                    // Tétel információk
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "transaction_id",
                        DisplayName = "🔑 Tranzakció ID",
                        ExcelFieldName = "Tranzakció ID",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_number",
                        DisplayName = "🔢 Tételszám",
                        ExcelFieldName = "Tételszám",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_description",
                        DisplayName = "📝 Tétel leírás",
                        ExcelFieldName = "Tétel leírás",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_expression_indicator",
                        DisplayName = "🔢 Tétel kifejezés",
                        ExcelFieldName = "Tétel kifejezés",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_nature_indicator",
                        DisplayName = "🌱 Tétel jellege",
                        ExcelFieldName = "Tétel jellege",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "quantity",
                        DisplayName = "📦 Mennyiség",
                        ExcelFieldName = "Mennyiség",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "unit_of_measure",
                        DisplayName = "📏 Mértékegység",
                        ExcelFieldName = "Mértékegység",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "unit_of_measure_own",
                        DisplayName = "📏 Saját mértékegység",
                        ExcelFieldName = "Saját mértékegység",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "unit_price",
                        DisplayName = "💰 Egységár (deviza)",
                        ExcelFieldName = "Egységár (deviza)",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "unit_price_huf",
                        DisplayName = "💰 Egységár (HUF)",
                        ExcelFieldName = "Egységár (HUF)",
                        DataType = FieldDataType.Decimal
                    },

                    // Tétel összegek
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_net_amount_huf",
                        DisplayName = "💵 Tétel nettó (HUF)",
                        ExcelFieldName = "Tétel nettó (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_vat_amount_huf",
                        DisplayName = "💵 Tétel ÁFA (HUF)",
                        ExcelFieldName = "Tétel ÁFA (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_gross_amount_huf",
                        DisplayName = "💵 Tétel bruttó (HUF)",
                        ExcelFieldName = "Tétel bruttó (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_net_amount",
                        DisplayName = "💱 Tétel nettó (deviza)",
                        ExcelFieldName = "Tétel nettó (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_vat_amount",
                        DisplayName = "💱 Tétel ÁFA (deviza)",
                        ExcelFieldName = "Tétel ÁFA (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_gross_amount",
                        DisplayName = "💱 Tétel bruttó (deviza)",
                        ExcelFieldName = "Tétel bruttó (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "line_amount_simplified",
                        DisplayName = "💵 Tétel egyszerűsített",
                        ExcelFieldName = "Tétel egyszerűsített",
                        DataType = FieldDataType.Integer
                    },

                    // ÁFA adatok
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_rate",
                        DisplayName = "📊 ÁFA kulcs",
                        ExcelFieldName = "ÁFA kulcs",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_percentage",
                        DisplayName = "📊 ÁFA százalék",
                        ExcelFieldName = "ÁFA százalék",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_content",
                        DisplayName = "📊 ÁFA tartalom",
                        ExcelFieldName = "ÁFA tartalom",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_exemption",
                        DisplayName = "🔓 ÁFA mentesség",
                        ExcelFieldName = "ÁFA mentesség",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_out_of_scope",
                        DisplayName = "🚫 ÁFA hatályon kívül",
                        ExcelFieldName = "ÁFA hatályon kívül",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "vat_domestic_reverse_charge",
                        DisplayName = "🔄 Belföldi fordított ÁFA",
                        ExcelFieldName = "Belföldi fordított ÁFA",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "no_vat_charge",
                        DisplayName = "❌ Nincs ÁFA felszámítás",
                        ExcelFieldName = "Nincs ÁFA felszámítás",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "margin_scheme_indicator",
                        DisplayName = "📈 Különbözeti adózás",
                        ExcelFieldName = "Különbözeti adózás",
                        DataType = FieldDataType.String
                    },

                    // Egyéb jellemzők
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "intermediated_service",
                        DisplayName = "🔄 Közvetített szolgáltatás",
                        ExcelFieldName = "Közvetített szolgáltatás",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "deposit_indicator",
                        DisplayName = "💰 Letét",
                        ExcelFieldName = "Letét",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "obligated_for_product_fee",
                        DisplayName = "♻️ Termékdíj kötelezett",
                        ExcelFieldName = "Termékdíj kötelezett",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "gpcexcise",
                        DisplayName = "⛽ Jövedéki adó",
                        ExcelFieldName = "Jövedéki adó",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "advance_indicator",
                        DisplayName = "💳 Előleg",
                        ExcelFieldName = "Előleg",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "advance_original_invoice",
                        DisplayName = "🧾 Előleg eredeti számlaszám",
                        ExcelFieldName = "Előleg eredeti számlaszám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "advance_payment_date",
                        DisplayName = "📅 Előleg fizetés dátuma",
                        ExcelFieldName = "Előleg fizetés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_teljes",
                        ColumnName = "advance_exchange_rate",
                        DisplayName = "💱 Előleg árfolyam",
                        ExcelFieldName = "Előleg árfolyam",
                        DataType = FieldDataType.Decimal
                    }
                };
        }

        /// <summary>
        /// Az nav_invoice_head_import tesztelések érdekében a query mező-hozzáadó ablak fül - mező lehetőségek meghatározása
        /// </summary>
        public static List<QueryField> GetNavHeaderFields()
        {
            // A new list is created on each call over the v_nav_invoice_head view. It offers
            // header columns only, plus line_count. Unlike the line-level list, the invoice net,
            // VAT and gross totals in HUF and in the original currency are marked
            // AggregateMode.Sum here. Direction, code-list and partner fields reuse the same
            // static pickers as the line-level list.
            return new List<QueryField>
                {
                    // Számla fejlécinformációk
                    new()
                    {
                        // Column names repeat those of the line-level list but point at
                        // v_nav_invoice_head, so each must exist in that view too. A header-only
                        // entry such as line_count has no line-level counterpart.
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_number",
                        DisplayName = "🧾 Számlaszám",
                        ExcelFieldName = "Számlaszám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_direction",
                        DisplayName = "↔️ Irány",
                        ExcelFieldName = "Irány",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceDirectionLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "batch_index",
                        DisplayName = "📦 Batch index",
                        ExcelFieldName = "Batch index",
                        DataType = FieldDataType.Integer
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "tax_number",
                        DisplayName = "🏢 Adószám",
                        ExcelFieldName = "Adószám",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "issue_date",
                        DisplayName = "📅 Kiállítás dátuma",
                        ExcelFieldName = "Kiállítás dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "delivery_date",
                        DisplayName = "📅 Teljesítés dátuma",
                        ExcelFieldName = "Teljesítés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "payment_date",
                        DisplayName = "📅 Fizetés dátuma",
                        ExcelFieldName = "Fizetés dátuma",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "payment_method",
                        DisplayName = "💳 Fizetési mód",
                        ExcelFieldName = "Fizetési mód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "accounting_delivery_date",
                        DisplayName = "📅 Könyvelés teljesítés",
                        ExcelFieldName = "Könyvelés teljesítés",
                        DataType = FieldDataType.Date
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "original_invoice_number",
                        DisplayName = "🔄 Eredeti számla száma",
                        ExcelFieldName = "Eredeti számla száma",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "modification_index",
                        DisplayName = "🔢 Módosítás sorszám",
                        ExcelFieldName = "Módosítás sorszám",
                        DataType = FieldDataType.Integer
                    },

                    // Beszállító (szállító) adatok
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_name",
                        DisplayName = "🏭 Szállító név",
                        ExcelFieldName = "Szállító név",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerNameLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_tax_number",
                        DisplayName = "🏢 Szállító adószám",
                        ExcelFieldName = "Szállító adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_group_member_tax_number",
                        DisplayName = "🏢 Szállító csoporttag adószám",
                        ExcelFieldName = "Szállító csoporttag adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerGroupMemberTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_city",
                        DisplayName = "🏙️ Szállító város",
                        ExcelFieldName = "Szállító város",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCityLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_postal_code",
                        DisplayName = "📮 Szállító irányítószám",
                        ExcelFieldName = "Szállító irányítószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerPostalCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_country_code",
                        DisplayName = "🌍 Szállító országkód",
                        ExcelFieldName = "Szállító országkód",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCountryCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "supplier_bank_account_number",
                        DisplayName = "🏦 Szállító bankszámlaszám",
                        ExcelFieldName = "Szállító bankszámlaszám",
                        DataType = FieldDataType.String
                    },

                    // Vevő adatok
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_name",
                        DisplayName = "👤 Vevő név",
                        ExcelFieldName = "Vevő név",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerNameLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_tax_number",
                        DisplayName = "🏢 Vevő adószám",
                        ExcelFieldName = "Vevő adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_group_member_tax_number",
                        DisplayName = "🏢 Vevő csoporttag adószám",
                        ExcelFieldName = "Vevő csoporttag adószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerGroupMemberTaxNumberLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_city",
                        DisplayName = "🏙️ Vevő város",
                        ExcelFieldName = "Vevő város",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCityLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_postal_code",
                        DisplayName = "📮 Vevő irányítószám",
                        ExcelFieldName = "Vevő irányítószám",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerPostalCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_country_code",
                        DisplayName = "🌍 Vevő országkód",
                        ExcelFieldName = "Vevő országkód",
                        DataType = FieldDataType.String,
                        LookupDefinition = NavPartnerCountryCodeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "customer_vat_status",
                        DisplayName = "📊 Vevő ÁFA státusz",
                        ExcelFieldName = "Vevő ÁFA státusz",
                        DataType = FieldDataType.String
                    },

                    // Számla jellemzők
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_operation",
                        DisplayName = "⚙️ Számla művelet",
                        ExcelFieldName = "Számla művelet",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceOperationLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_category",
                        DisplayName = "📁 Számla kategória",
                        ExcelFieldName = "Számla kategória",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceCategoryTypeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_appearance",
                        DisplayName = "👁️ Számla megjelenés",
                        ExcelFieldName = "Számla megjelenés",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceAppearanceTypeLookupDefinition
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "source",
                        DisplayName = "📍 Forrás",
                        ExcelFieldName = "Forrás",
                        DataType = FieldDataType.String,
                        LookupDefinition = NAVInvoiceSourceTypeLookupDefinition
                    },

                    // Összesítő összegek HUF-ban
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_net_amount_huf",
                        DisplayName = "💵 Nettó összeg (HUF)",
                        ExcelFieldName = "Nettó összeg (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_vat_amount_huf",
                        DisplayName = "💵 ÁFA összeg (HUF)",
                        ExcelFieldName = "ÁFA összeg (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_gross_amount_huf",
                        DisplayName = "💵 Bruttó összeg (HUF)",
                        ExcelFieldName = "Bruttó összeg (HUF)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },

                    // Deviza adatok
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "currency_code",
                        DisplayName = "💱 Deviza kód",
                        ExcelFieldName = "Deviza kód",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "exchange_rate",
                        DisplayName = "💱 Árfolyam",
                        ExcelFieldName = "Árfolyam",
                        DataType = FieldDataType.Decimal
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_net_amount",
                        DisplayName = "💵 Nettó összeg (deviza)",
                        ExcelFieldName = "Nettó összeg (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_vat_amount",
                        DisplayName = "💵 ÁFA összeg (deviza)",
                        ExcelFieldName = "ÁFA összeg (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "invoice_gross_amount",
                        DisplayName = "💵 Bruttó összeg (deviza)",
                        ExcelFieldName = "Bruttó összeg (deviza)",
                        DataType = FieldDataType.Decimal,
                        AggregateMode = AggregateMode.Sum
                    },

                    // Egyéb
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "transaction_id",
                        DisplayName = "🔑 Tranzakció ID",
                        ExcelFieldName = "Tranzakció ID",
                        DataType = FieldDataType.String
                    },
                    new()
                    {
                        TableName = "v_nav_invoice_head",
                        ColumnName = "line_count",
                        DisplayName = "🔢 Tételek száma",
                        ExcelFieldName = "Tételek száma",
                        DataType = FieldDataType.Integer
                    }
                };
        }

        /// <summary>
        /// Az nav_invoice tesztelések érdekében a query mező-hozzáadó ablak fül - mező lehetőségek meghatározása
        /// </summary>
        public static List<QueryField> GetNavFullFields()
        {
            // Returns GetNavFields unchanged, so the full NAV catalogue is the line-level field
            // list, built anew on every call.
            return GetNavFields();
        }
    }
}
