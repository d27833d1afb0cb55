using Octopus.Data.Model;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// An execution stored under a key of type <typeparamref name="TKey"/>: a deployment or a
    /// runbook run, loaded and saved by that key.
    /// </summary>
    public interface IExecution<out TKey> : IExecution, IId<TKey>
    {
    }
}
