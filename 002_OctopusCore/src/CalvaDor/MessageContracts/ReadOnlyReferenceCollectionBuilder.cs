namespace CalvaDor.MessageContracts;

/// <summary>
/// Makes new, empty read-only reference collections (for example to start an entity's scoping lists).
/// </summary>
public static class ReadOnlyReferenceCollectionBuilder
{
    public static ReadOnlyReferenceCollection CreateStringCollection()
    {
        return new ReadOnlyReferenceCollection();
    }

    public static ReadOnlyReferenceCollection<T> CreateGenericCollection<T>() where T : notnull
    {
        return new ReadOnlyReferenceCollection<T>();
    }
}
