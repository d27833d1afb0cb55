/*
 * Builds a TaskDetailsResource for one server task, using the supplied resource mapper and
 * activity log options to shape the result.
 */
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Web.Mapping;

namespace CalvaDor.Web.Api.Actions
{
    public interface ITaskDetailsReader
    {
        TaskDetailsResource Read(ServerTask task, IResourceMapper resourceMapper, ActivityLogOptions options);
    }
}
