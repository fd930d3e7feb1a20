namespace Orthogonal.Query
{
    public interface IAspectQuery
    {
        Lucene.Net.Search.Query GetQuery();
    }

    /// <summary>
    /// SHOULD is SHOULDBEEQUAL: it only ranks the hits.
    /// </summary>
    public enum QueryClause
    {
        MUST,
        SHOULDBEEQUAL,
        SHOULD = SHOULDBEEQUAL,
        EXCLUDEEQUAL
    }

    public enum SortOrder
    {
        ASC,
        DESC
    }
}
