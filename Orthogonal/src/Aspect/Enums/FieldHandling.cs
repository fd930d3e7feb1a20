namespace Orthogonal.Aspect.Enums
{
    /// <summary>
    /// Exact: the whole value as one term, as given. Keyword: the whole value as one lowercased
    /// term. Tokenized: analysed by the store's analyzer. Indexable: a numeric field.
    /// </summary>
    public enum FieldIndexHandling
    {
        Exact,
        Keyword,
        Tokenized,
        Indexable
    }

    public enum FieldStoreHandling
    {
        YES,
        NO
    }

    public enum FieldUseVector
    {
        YES,
        NO
    }
}
