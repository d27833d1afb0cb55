using System.Linq;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.Filters
{
    /// <summary>
    /// A reusable condition on a server task query, applied with With.
    /// </summary>
    public interface IServerTaskQueryFilter
    {
        IQueryable<ServerTask> Apply(IQueryable<ServerTask> query);
    }
}
