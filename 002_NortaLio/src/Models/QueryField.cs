using System;
using System.Collections.Generic;

namespace NortaLio.Models
{
    /// <summary>
    /// Query builder mező reprezentáció - strukturált oszlop adat a query builder-hez
    /// </summary>
    public class QueryField
    {
        /// <summary>
        /// Fejléc táblák neve: AuditXML, NAVHeader, vagy NAVLine
        /// </summary>
        public string TableName { get; set; } = "";

        /// <summary>
        /// Eredeti oszlopnév az adatbázisban (pl. "INVOICE_TYPE")
        /// </summary>
        public string ColumnName { get; set; } = "";

        /// <summary>
        /// Szűrésnél ténylegesen használt oszlop(ok).
        /// Normál mezőnél ez megegyezik a ColumnName-mel.
        /// Ha több oszlop ugyanahhoz a query field-hez tartozik, logikai VAGY szűrőként használjuk.
        /// </summary>
        public List<string> ConditionColumnNames { get; set; } = new List<string>();

        /// <summary>
        /// Effektív szűrési oszlopok. Régi kód/tests kompatibilitás miatt fallbackként az eredeti oszlopnevet adja vissza.
        /// </summary>
        public IReadOnlyList<string> EffectiveConditionColumnNames =>
            ConditionColumnNames.Count > 0 ? ConditionColumnNames : new List<string> { ColumnName };

        /// <summary>
        /// Felhasználó számára megjelenített név (megnevezhető)
        /// </summary>
        public string DisplayName { get; set; } = "";

        /// <summary>
        /// Adat típusa (szöveg, szám, dátum, stb.)
        /// </summary>
        public FieldDataType DataType { get; set; } = FieldDataType.Text;

        /// <summary>
        /// Holds the column name used when the field is exported to Excel.
        /// </summary>
        public string ExcelFieldName { get; set; } = "";

        /// <summary>
        /// Opcionális beépített kereső/értéktábla a query mező szerkesztéséhez.
        /// Ha nincs megadva, a mező sima oszlopfeltételként viselkedik.
        /// </summary>
        public QueryFieldLookupDefinition? LookupDefinition { get; set; }

        /// <summary>
        /// Van-e ehhez a mezőhöz kapcsolt beépített kereső/értéktábla.
        /// </summary>
        public bool HasLookupDefinition => LookupDefinition != null;
        
        /// <summary>
        /// Összecsukott nézetben a mező hozzáadásakor hogyan aggregálódjon
        /// </summary>
        public AggregateMode AggregateMode { get; set; } = AggregateMode.None;

        /// <summary>
        /// Támogatja-e a mező a relációs operátorokat (=, <>, ≥, >, ≤, <).
        /// False, ha csak LIKE, IN vagy IS NULL szűrés értelmezhető.
        /// </summary>
        public bool SupportsRelationalOperators { get; set; } = true;
    }

    /// <summary>
    /// Beépített értéktábla/kereső leírása egy query mezőhöz.
    /// Két típust támogat:
    /// - Query: belső rekordhalmaz (pl. partnerek)
    /// - StaticRows: program által adott lista (pl. számlatípusok)
    /// </summary>
    public class QueryFieldLookupDefinition
    {
        /// <summary>
        /// Belső lekérdezés, amely visszaad egy list source-ot.
        /// A SQL first-class mezőnevek formájában kapjon visszajelzéseket.
        /// </summary>
        public string Query { get; set; } = "";

        /// <summary>
        /// Statikus értéktábla esetén a sorok listája.
        /// </summary>
        public List<QueryFieldLookupStaticRow> StaticRows { get; set; } = new();

        /// <summary>
        /// Melyik összetett kulcs adja vissza a query mezőre beírandó értéket.
        /// Pl. partner-lista: SZAMLASZAM, statikus lista: ID.
        /// </summary>
        public string ValueColumnName { get; set; } = "";

        /// <summary>
        /// A felugró keresőben megjelenő oszlopok sorrendje.
        /// </summary>
        public List<string> VisibleColumnNames { get; set; } = new();

        /// <summary>
        /// Az oszlopokhoz tartozó beépített megjelenítendő címek.
        /// Ha ez üres vagy túl rövid, a fejlécben az eredeti oszlopnév marad.
        /// </summary>
        public List<string> VisibleColumnDisplayNames { get; set; } = new();

        /// <summary>
        /// A beépített keresőmező szűrendő oszlopai.
        /// Ha üres, minden VisibleColumnNames oszlopban keres a standard súlyozással.
        /// </summary>
        public List<string> SearchColumns { get; set; } = new();

        /// <summary>
        /// Töltés közbeni helyőrző szöveg a felugró query mező keresődobozában.
        /// </summary>
        public string SearchPlaceholder { get; set; } = "Keresés...";

        /// <summary>
        /// Lazy selector módban felugró ablakban (popup) nyissa meg a lekérdezési listát.
        /// </summary>
        public QueryFieldLookupUiMode UiMode { get; set; } = QueryFieldLookupUiMode.Lookup;

        /// <summary>
        /// Lazy selector popup címét felülírja ezzel a szöveggel, ha meg van adva.
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// Hozzáadja-e a felhasználó az összes kijelölt sort, vagy csak elsőt (üres → false).
        /// </summary>
        public bool AllowMultiSelectForIn { get; set; }
    }

    /// <summary>
    /// Statikus értéktábla egy sora.
    /// A Values kulcsa általában adatbázis-mező, értéke pedig a felhasználó számára megjelenítendő érték.
    /// </summary>
    public class QueryFieldLookupStaticRow
    {
        /// <summary>
        /// Values may be null; keys must include ValueColumnName and the visible columns for the
        /// row to display and select correctly.
        /// </summary>
        public Dictionary<string, object?> Values { get; set; } = new();
    }
}
