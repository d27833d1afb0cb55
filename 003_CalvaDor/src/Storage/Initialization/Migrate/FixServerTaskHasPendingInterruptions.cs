using System;
using Octopus.Platform.Diagnostics;
using Raven.Client;
using Raven.Imports.Newtonsoft.Json.Linq;
using Raven.Json.Linq;

namespace CalvaDor.Storage.Initialization.Migrate
{
    /// <summary>
    /// Walks every ServerTasks document and sets HasPendingInterruptions to false wherever the
    /// field is missing, null or a JSON null, leaving tasks with any other value unchanged.
    /// </summary>
    public class FixServerTaskHasPendingInterruptions : Migration
    {
        readonly ILog log;
        
        public FixServerTaskHasPendingInterruptions(ILog log)
        {
            this.log = log;
        }

        public override int Priority => 8;

        public override void Execute(IDocumentStore store)
        {
            store.MigrateAll("ServerTasks", task =>
            {
                RavenJToken hasPendingInterruptions;
                // The short-circuit order matters: the Type check is reached only after the value
                // is known to exist and be non-null.
                if (!task.TryGetValue("HasPendingInterruptions", out hasPendingInterruptions) || hasPendingInterruptions == null || hasPendingInterruptions.Type == JTokenType.Null)
                {
                    log.InfoFormat("Task {0} has an invalid value for field HasPendingInterruptions, this will be set to null.", task["Id"]);
                    task["HasPendingInterruptions"] = RavenJToken.FromObject(false);
                }
            }, log);
        }
    }
}
