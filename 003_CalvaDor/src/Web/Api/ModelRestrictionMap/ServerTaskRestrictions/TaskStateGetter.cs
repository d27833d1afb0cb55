/*
 * Supplies a server task's current State, unchanged, as the data the restriction framework reads
 * for ServerTask documents.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap.ServerTaskRestrictions
{
    public class TaskStateGetter : IRestrictionDataGetter<ServerTask, TaskState>
    {
        public TaskState FetchData(ServerTask model)
        {
            return model.State;
        }
    }
}
