/*
 * Converts stored ServerTask records into TaskResource API objects, adding each task's pending
 * interruption types, mapped arguments, timing fields and hypermedia links. Create handles one
 * task with a query filtered by its id, while CreateMany groups tasks by SpaceId and runs one
 * interruption query per space inside a single executor call. Both paths build the base resource
 * with TaskResourceFrom first and then pass it, with the already fetched interruption list, to
 * EnrichResource. Migration export and import tasks have their arguments read through a serializer
 * set up with master-key encryption settings; all other tasks use the plain task-argument
 * serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Security.MasterKey;
using Octopus.Core.Util;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.Web.Mapping;
using Octopus.Shared.Util;
using Octopus.Time;

namespace Octopus.Core.Features.ServerTasks.Mapping
{
    /// <summary>
    /// Holds only the services injected through the constructor, so no per-call state carries
    /// between Create and CreateMany calls.
    /// </summary>
    public class CreateTaskResourceFromServerTask : ICreateTaskResourceFromServerTask
    {
        readonly IClock clock;
        readonly IRelationalStorageSerializerSettingsInitializer serializerInitializer;
        readonly IMasterKeyEncryption masterKeyEncryption;
        readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;

        public CreateTaskResourceFromServerTask(IClock clock, IRelationalStorageSerializerSettingsInitializer serializerInitializer, IMasterKeyEncryption masterKeyEncryption, ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider)
        {
            this.clock = clock;
            this.serializerInitializer = serializerInitializer;
            this.masterKeyEncryption = masterKeyEncryption;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
        }

        public async Task<TaskResource> Create(ServerTask source, CancellationToken cancellationToken)
        {
            // A null source throws here, before any database work is started.
            ArgumentNullException.ThrowIfNull(source);
            // The base resource is built first because its Id filters the interruption query
            // below.
            var target = TaskResourceFrom(source);

            // Retrieve pending interruption types for this task
            var pendingInterruptionTypes = await unitOfWorkExecutorProvider
                .GetExecutor()
                .Execute<IOctopusDbContextProvider, List<InterruptionType>>(
                    async (provider, ct) => await (await provider.GetAsync(ct))
                        .Set<Interruption>()
                        .Where(i => i.Status == InterruptionStatus.Pending)
                        .Where(i => i.TaskId == target.Id)
                        .Select(i => i.Type)
                        .ToListAsync(ct),
                    cancellationToken);

            // The pending list may be empty when the task has no pending interruptions; it is
            // assigned to the resource as is.
            return EnrichResource(source, target, pendingInterruptionTypes);
        }

        /// <summary>
        /// Batch method that fetches pending interruptions with one query per space instead of one per task.
        /// Uses separate queries per space (tenant) to maximal leverage MySql index.
        /// </summary>
        public async Task<TaskResource[]> CreateMany(IEnumerable<ServerTask> sources, CancellationToken cancellationToken)
        {
            // All per-space queries of the batch share one executor call and the context provider
            // it supplies.
            return await unitOfWorkExecutorProvider
                .GetExecutor()
                .Execute<IOctopusDbContextProvider, TaskResource[]>(async (provider, ct) =>
                {
                    var results = new List<TaskResource>();

                    // Group sources by SpaceId to enable efficient per-space querying
                    // This generates separate queries per space, ensuring MySQL index (SpaceId, TaskId) is fully utilized
                    var sourcesGroupedBySpace = sources.GroupBy(x => x.SpaceId);

                    foreach (var spaceGroup in sourcesGroupedBySpace)
                    {
                        // The outer token is checked once per space group, while the queries
                        // themselves observe the token handed in by the executor.
                        cancellationToken.ThrowIfCancellationRequested();

                        Dictionary<string, List<InterruptionType>> pendingInterruptionTypesToTaskIdMap;

                        // Tasks whose SpaceId is null fall into one group with a null key; no
                        // query runs for them and each gets an empty interruption list.
                        if (spaceGroup.Key != null)
                        {
                            // Per-space query allows MySQL to use the composite index (SpaceId, TaskId)
                            // This avoids cross-tenant index scanning and potential MVCC contention
                            var pendingInterruptions = await (await provider.GetAsync(ct))
                                .Set<Interruption>()
                                .Where(i => i.SpaceId == spaceGroup.Key)
                                .Where(i => i.Status == InterruptionStatus.Pending)
                                .Select(i => new { i.TaskId, i.Type })
                                .ToListAsync(ct);

                            // Example: pending rows (T1, X), (T1, Y), (T2, X) give the map T1 →
                            // [X, Y] and T2 → [X]; a task absent from the map gets a new empty
                            // list.
                            pendingInterruptionTypesToTaskIdMap = pendingInterruptions
                                .GroupBy(x => x.TaskId)
                                .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());
                        }
                        else
                        {
                            // No tasks with SpaceId = null will have interruptions
                            pendingInterruptionTypesToTaskIdMap = new Dictionary<string, List<InterruptionType>>();
                        }

                        // Enrich tasks in this space with their interruption data
                        var enrichedResources = spaceGroup
                            .Select(source => (source, target: TaskResourceFrom(source)))
                            .Select(resource => EnrichResource(
                                resource.source,
                                resource.target,
                                pendingInterruptionTypesToTaskIdMap.GetValueOrDefault(resource.source.Id, new List<InterruptionType>())));

                        // The Select chain is lazy, so mapping and enrichment actually run here.
                        // Results come out grouped by space in the order each SpaceId first
                        // appears, which can differ from the input order.
                        results.AddRange(enrichedResources);
                    }

                    return results.ToArray();
                }, cancellationToken);
        }

        /// <summary>
        /// Fills the remaining fields on the passed target and returns that same instance.
        /// </summary>
        TaskResource EnrichResource(ServerTask source, TaskResource target, List<InterruptionType> pendingInterruptionTypes)
        {
            //If the task never expires the queue time is set to a max date time offset, in this case we don't want to set the queue time expiry
            if(source.QueueTimeExpiry < TimeSpan.MaxValue)
                target.QueueTimeExpiry = source.QueueTimeExpiryDateTimeOffset;

            // Arguments is replaced with a new dictionary; a non-empty property bag is then stored
            // under the "Properties" key, overwriting any argument of that name.
            target.Arguments = MapArguments(source);
            if (source.Properties.Count > 0)
            {
                var targetProperties = new Dictionary<string, PropertyValueResource>();
                targetProperties.AddRange(source.Properties.MapToResources());
                target.Arguments["Properties"] = targetProperties;
            }
            // True for every state except queued.
            target.HasBeenPickedUpByProcessor = !source.State.IsQueued();
            // Uses target.State, which TaskResourceFrom has already converted to the resource's
            // state type.
            target.Completed = Octopus.Core.Mapping.Mappings.ServerTaskMappings.TaskCompletionStatus.Generate(source.CompletedTime, target.State);
            // A task never updated reports its queue time as last updated.
            target.LastUpdatedTime = (source.LastUpdatedTime ?? source.QueueTime).UtcDateTime;
            // Duration is computed against the clock's current UTC time and then formatted as
            // friendly text.
            target.Duration = source.GetDuration(clock.GetUtcTime()).FriendlyDuration();
            target.EstimatedRemainingQueueDurationSeconds = source.EstimatedRemainingQueueDurationSeconds;
            target.ServerNode = source.ServerNodeId;
            target.PendingInterruptionTypes = pendingInterruptionTypes;

            var tasksRoute = Route.Api.ForMixed().Tasks;
            // QueuedBehind and Details get URI-template query suffixes ({?skip,take} and
            // {?verbose,tail,ranges}) left unexpanded for clients; the Web link uses the task's
            // own SpaceId, the others the mixed API routes.
            target.Links = LinkCollection.Self(UrlTemplate.Resolve(tasksRoute.Get, new { id = source.Id }))
                .Add("Web", UrlTemplate.Resolve(Route.Web.ForMixed(source.SpaceId).Tasks.Show, new { id = source.Id }))
                .Add("Raw", UrlTemplate.Resolve(tasksRoute.Raw, new { id = source.Id }))
                .Add("Rerun", UrlTemplate.Resolve(tasksRoute.Rerun, new { id = source.Id }))
                .Add("Cancel", UrlTemplate.Resolve(tasksRoute.Cancel, new { id = source.Id }))
                .Add("State", UrlTemplate.Resolve(tasksRoute.State, new { id = source.Id }))
                .Add("BlockedBy", UrlTemplate.Resolve(tasksRoute.BlockedBy, new { id = source.Id }))
                .Add("QueuedBehind", UrlTemplate.Resolve(tasksRoute.QueuedBehind, new { id = source.Id }) + "{?skip,take}")
                .Add("Details", UrlTemplate.Resolve(tasksRoute.Details, new { id = source.Id }) + "{?verbose,tail,ranges}")
                .Add("StatusMessages", UrlTemplate.Resolve(tasksRoute.StatusMessages, new { id = source.Id }))
                .Add("Prioritize", UrlTemplate.Resolve(tasksRoute.Prioritize, new { id = source.Id }));

            // Artifacts and Interruptions links exist only for space-scoped tasks, since their
            // routes need a space.
            if (target.SpaceId != null)
            {
                var apiRoutes = Route.Api.ForSpace(target.SpaceId);
                target.Links
                    .Add("Artifacts", UrlTemplate.Resolve(apiRoutes.Artifacts.Index, new { taskId = source.Id }))
                    .Add("Interruptions", UrlTemplate.Resolve(apiRoutes.Interruptions.Index, new { taskId = source.Id }));
            }

            return target;
        }

        /// <summary>
        /// Only the two migration task names get special mapping; any other name is read with
        /// ServerTaskArgumentsJsonSerializer straight into a dictionary.
        /// </summary>
        Dictionary<string, object> MapArguments(ServerTask source) =>
            source.Name switch
            {
                "MigrationPartialExport" => MapMigrationPartialExportArguments(source),
                "MigrationImport" => MapMigrationImportArguments(source),
                _ => source.GetArguments<Dictionary<string, object>>(new ServerTaskArgumentsJsonSerializer())!
            };

        Dictionary<string, object> MapMigrationPartialExportArguments(ServerTask source)
        {
            var serializer = EncryptedSerializer();
            // Reads the stored arguments into the typed class with the encryption-aware
            // serializer, converts them to the resource form, then round-trips through a JObject
            // so the result fits the dictionary type of Arguments.
            return JObject.FromObject(source.GetArguments<MigrationPartialExportTaskArguments>(serializer)!.ToMigrationPartialExportTaskArgumentsResource(), serializer)
                .ToObject<Dictionary<string, object>>(serializer)!;
        }

        Dictionary<string, object> MapMigrationImportArguments(ServerTask source)
        {
            var serializer = EncryptedSerializer();
            // Same round trip as the export case, for import arguments.
            return JObject.FromObject(source.GetArguments<MigrationImportTaskArguments>(serializer)!.ToMigrationImportTaskArgumentsResource(), serializer)
                .ToObject<Dictionary<string, object>>(serializer)!;
        }

        /// <summary>
        /// Creates new settings on each call and lets the initializer configure them with the
        /// master-key encryption service before the serializer is built.
        /// </summary>
        JsonSerializer EncryptedSerializer()
        {
            var masterKeyEncryptionSettings = new JsonSerializerSettings();
            serializerInitializer.Initialize(masterKeyEncryptionSettings, masterKeyEncryption);
            return JsonSerializer.Create(masterKeyEncryptionSettings);
        }

        TaskResource TaskResourceFrom(ServerTask source)
        {
            // Metadata supplies the last-modified fields that the task itself does not carry
            // directly.
            var metadata = source.GetMetadata();

            // Only copied fields are set here; links, arguments, duration and interruptions are
            // left for EnrichResource.
            return new()
            {
                Id = source.Id,
                CanRerun = source.CanRerun,
                CompletedTime = source.CompletedTime,
                Description = source.Description,
                ErrorMessage = source.ErrorMessage,
                HasWarningsOrErrors = source.HasWarningsOrErrors,
                Name = source.Name,
                QueueTime = source.QueueTime,
                SpaceId = source.SpaceId,
                StartTime = source.StartTime,
                State = source.State.ToTaskState(),
                LastModifiedBy = metadata.LastModifiedBy,
                LastModifiedOn = metadata.LastModifiedOn,
                ProjectId = source.ProjectId
            };
        }
    }
}
