/*
 * Maps the task type name "Health" to HealthCheckServerTask; each access builds a new dictionary.
 */
using Octopus.Core.Model.ServerTasks.HealthChecks;

namespace Octopus.Core.Model.ServerTasks
{
    static class ServerTaskExtensions
    {
        public static IDictionary<string, Type> TaskTypeMappings => new Dictionary<string, Type>
        {
            { "Health", typeof(HealthCheckServerTask) }
        };
    }
}
