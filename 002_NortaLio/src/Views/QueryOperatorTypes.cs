namespace NortaLio.Views
{
    /// <summary>
    /// Comparison of a query condition. Saved queries store it by name.
    /// </summary>
    public enum OperatorType
    {
        Equals,
        NotEquals,
        LessThan,
        LessOrEqual,
        GreaterThan,
        GreaterOrEqual,
        Like,
        NotLike,
        StartsWith,
        EndsWith,
        Contains,
        IsNull,
        IsNotNull,
        In,
        NotIn
    }

    public enum LogicalOperatorType
    {
        And,
        Or
    }
}
