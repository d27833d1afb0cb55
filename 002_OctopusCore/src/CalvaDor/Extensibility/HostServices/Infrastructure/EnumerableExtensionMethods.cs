namespace CalvaDor.Extensibility.HostServices.Infrastructure;

public static class EnumerableExtensionMethods
{
    /// <summary>
    /// Runs <paramref name="action"/> on each item, in order; the items are read once.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
            action(item);
    }
}
