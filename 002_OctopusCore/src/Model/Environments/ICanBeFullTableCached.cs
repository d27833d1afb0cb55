using Octopus.Data.Model;

namespace Octopus.Core.Model.Environments
{
    /// <summary>
    /// Any document type the full table cache may hold; the cache's registrations look for this.
    /// </summary>
    public interface ICanBeFullTableCachedBase
    {
    }

    /// <summary>
    /// A document whose whole table is kept in memory: the cache orders rows by Id and refetches
    /// those whose DataVersion moved past the one it holds.
    /// </summary>
    public interface ICanBeFullTableCached<out TKey> : ICanBeFullTableCachedBase, IId<TKey>, IHaveDataVersion
    {
    }

    /// <summary>
    /// A cacheable document with a string id.
    /// </summary>
    public interface ICanBeFullTableCached : ICanBeFullTableCached<string>
    {
    }
}
