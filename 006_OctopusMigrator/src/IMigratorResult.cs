namespace Octopus.Migrator
{
    /// <typeparam name="T">The type of the result</typeparam>
    public interface IMigratorResult<T> where T : IMigratorResult<T>
    {
        /// <summary>
        /// Compares results by equivalence, which need not be reference or full equality.
        /// </summary>
        bool IsEquivalentTo(T other);
    }
}
