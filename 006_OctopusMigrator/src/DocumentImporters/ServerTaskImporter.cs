/*
 * Imports server tasks, matching them by a key built from the name, log token, queue time,
 * description and the arguments that are not ids, because id arguments can differ between
 * databases. Tasks with an unexpected id prefix, delete or backup tasks, and completed tasks older
 * than the context's cutoff are filtered out. A task already in the destination is kept unchanged.
 * New tasks get their environment, tenant, project and id-like arguments remapped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Nevermore;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Validation;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.DocumentImporters
{
    public class ServerTaskImporter : ConventionBasedImporter<ServerTask, ServerTaskValidator>
    {
        /// <summary>
        /// Compared with task names ignoring case in Filter; matching tasks are never imported.
        /// </summary>
        readonly string[] tasksToIgnore = { "delete", "backup" };

        public override KeyAndOwner GetKeyForSource(ImportedDocument source, ImportContext context)
        {
            var serverTask = source.As<ServerTask>();
            return new KeyAndOwner
                {
                    Key = MakeKey(serverTask),
                    OwnerId = null
                };
        }
        public override bool Filter(ImportedDocument source, ImportContext context)
        {
            if (!source.SourceId.StartsWith("ServerTask", StringComparison.InvariantCultureIgnoreCase))
            {
                Log.WarnFormat("Unusual server task Id " + source.SourceId);
                return false;
            }
            if (tasksToIgnore.Any(taskName => string.Equals(source.Name, taskName, StringComparison.InvariantCultureIgnoreCase)))
                return false;
            var serverTask = source.As<ServerTask>();
            // Tasks with no CompletedTime pass the age check however old they are.
            if (serverTask.CompletedTime != null && context.Oldest > serverTask.CompletedTime)
            {
                context.Result.Increment(ReplaceStatus.SkippedTooOld, "ServerTask");
                return false;
            }

            return true;
        }
        public override string GetKeyForDestination(IRelationalTransaction transaction, ServerTask destination)
        {
            return MakeKey(destination);
        }

        private string MakeKey(ServerTask task)
        {
            /*
             * We need to exclude known arguments that are ids
             * These are sometimes unreliable (database recreation can change the ids). 
             * The other set properly text will match.
             */
            var keyArguments = task.Arguments.Properties().Where(x => !x.Name.ToLowerInvariant().EndsWith("id") && !x.Name.ToLowerInvariant().EndsWith("ids"));

            // Property names are lowercased before the suffix test, so "EnvironmentId" and
            // "ProjectIDs" are left out while "Force" stays. Queue ticks are reduced modulo the
            // constant before joining. The description and the arguments follow with no separator,
            // and each argument is rendered by JProperty.ToString and joined with commas.
            return string.Concat(task.Name, "_", task.LogDifferentiationToken, "_", task.QueueTime.UtcTicks % 3153600000000000L, task.Description, String.Join(",", keyArguments.Select(x => x.ToString())));
           
        }

        protected override ServerTask Convert(ImportedDocument source, ImportContext context, string id, ServerTask existing)
        {
            // An existing destination task is returned as is, so its ids and arguments are never
            // rewritten by later imports.
            if (existing != null) return existing;

            var converted = base.Convert(source, context, id, null);

            converted.EnvironmentId = context.IdentityMap.RemapOptional(converted.EnvironmentId);
            converted.TenantId = context.IdentityMap.RemapOptional(converted.TenantId);
            converted.ProjectId = context.IdentityMap.RemapOptional(converted.ProjectId);
            // A missing name is replaced with "ST" plus the current UTC ticks, so the value
            // differs on every run.
            converted.Name = string.IsNullOrEmpty(converted.Name) ? "ST" + DateTimeOffset.UtcNow.UtcTicks : converted.Name;
            converted.Description = converted.Description ?? string.Empty;
            var arguments = converted.Arguments.Properties()
                .Select(a => new { a.Name, a.Value })
                .ToDictionary(x => x.Name, x => x.Value);

            var newArguments = new Dictionary<string, object>();

            foreach (var argument in arguments)
            {
                var key = argument.Key;
                var errorSuffix = $"{source.SourceId} argument with key {argument.Key}";

                // Unlike MakeKey, these suffix tests are case-sensitive: "DeploymentId" is
                // remapped, while "deploymentid" is copied unchanged. "Ids" does not end with
                // "Id", so plural keys fall through to the next branch.
                if (key.EndsWith("Id"))
                {
                    var originalId = argument.Value.ToObject<string>();
                    var remappedId = RemapOrLogWarning(context, originalId, errorSuffix);
                    newArguments.Add(key, remappedId);

                    Log.VerboseFormat(" ServerTask {0} replaced {1} with {2}", converted.Id, originalId, remappedId);
                }
                else if (key.EndsWith("Ids"))
                {
                    // A null array stays null; otherwise each element is remapped separately, and
                    // any warning names the argument key.
                    var originalIds = argument.Value.ToObject<string[]>();
                    var remappedIds = originalIds?.Select(x => RemapOrLogWarning(context, x, errorSuffix)).ToArray();
                    newArguments.Add(argument.Key, remappedIds);
                }
                else
                {
                    newArguments.Add(argument.Key, argument.Value);
                }
            }

            // The rebuilt arguments replace the original JSON object wholesale.
            converted.Arguments = JObject.FromObject(newArguments);

            return converted;
        }
    }
}
