using System.Linq;
using CalvaDor.Orchestration.ServerTasks.Filters;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks
{
    public static class ServerTaskQueryFilterExtensionMethods
    {
        public static IQueryable<ServerTask> With(this IQueryable<ServerTask> query, IServerTaskQueryFilter filter)
            => filter.Apply(query);
    }
}
