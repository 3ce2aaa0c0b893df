namespace NortaLio.Models
{
    /// <summary>
    /// The data a query, analysis or saved result is built on. Stored by name.
    /// </summary>
    public enum DataSourceType
    {
        AuditXML,
        NAVHeader,
        NAVFull,
        ImportedTable
    }

    public enum FieldDataType
    {
        Text,
        String,
        Integer,
        Decimal,
        Date,
        Timestamp
    }

    public enum AggregateMode
    {
        None,
        Sum
    }

    public enum QueryFieldLookupUiMode
    {
        Lookup,
        ComboBox,
        Popup
    }
}
