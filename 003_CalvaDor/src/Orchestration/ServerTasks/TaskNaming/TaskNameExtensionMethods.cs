/*
 * Wraps a server task's name in TaskName so that health-check detection can be asked of the name
 * alone, by delegating to BuiltInTasks.IsHealthCheck.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.TaskNaming
{
    public class TaskName
    {
        public string Name { get; }

        public TaskName(string taskName)
        {
            Name = taskName;
        }

        public static TaskName From(ServerTask serverTask)
        {
            return new TaskName(serverTask.Name);
        }
    }

    public static class TaskNameExtensionMethods
    {
        public static bool IsHealthCheck(this TaskName taskName)
        {
            return BuiltInTasks.IsHealthCheck(taskName.Name);
        }
    }
}
