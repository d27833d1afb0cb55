/*
 * Builds the command that resumes a process execution for a server task. Create gathers every tag
 * set, the worker pools of the given space and the interruptions recorded against the task. The
 * static CreateCommand then flattens and maps these into DTOs and packs them with the ids and the
 * resume time. The stores are only read here, and each call gathers its data afresh.
 */
using NodaTime;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted
{
    public class ResumeExecutionCommandFactory
    {
        private readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        private readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        private readonly IInterruptionDtoRepository interruptionDtoRepository;

        public ResumeExecutionCommandFactory(
            IInterruptionDtoRepository interruptionDtoRepository,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore)
        {
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.interruptionDtoRepository = interruptionDtoRepository;
        }

        /// <summary>
        /// The token is passed to each of the three reads, and the resume time goes into the
        /// command unchanged.
        /// </summary>
        public async Task<ResumeExecutionCommand> Create(
            ServerTask serverTask,
            Instant resumeTime,
            SpaceId spaceId,
            CancellationToken cancellationToken,
            ProcessExecutionId processExecutionId)
        {
            // Tag sets are not filtered by space, unlike worker pools, so tags from every space
            // are included.
            var allTagSets = await GetAllTagSets(cancellationToken);
            var allWorkerPools = await workerPoolDocumentStore.Query().Where(w => w.SpaceId == spaceId).ToListAsync(cancellationToken);

            var serverTaskId = serverTask.Id.ToServerTaskId();
            // The task id is converted once and then used both for the interruption lookup and in
            // the command.
            var interruptions = await interruptionDtoRepository.GetInterruptionsForServerTask(serverTaskId, cancellationToken);

            return CreateCommand(resumeTime, allTagSets, allWorkerPools, interruptions, processExecutionId, serverTaskId, spaceId);
        }

        private static ResumeExecutionCommand CreateCommand(
            Instant resumeTime,
            IReadOnlyList<TagSet> tagSets,
            IReadOnlyCollection<WorkerPool> workerPools,
            IReadOnlyCollection<ExecutionsInterruptionDto> interruptions,
            ProcessExecutionId processExecutionId,
            ServerTaskId serverTaskId,
            SpaceId spaceId)
        {
            // Flattens each set's tags into one list, so sets of 2 and 3 tags give 5 mapped tags,
            // and a set with no tags adds nothing.
            var tenantTags = tagSets
                .SelectMany(tagSet => tagSet.Tags)
                .Select(TagMapper.Map)
                .ToList();

            var workerPoolsDtos = workerPools.Select(MapFromWorkerPoolToWorkerPoolDto.Map).ToList();

            // The interruptions are put in a new list, so the command gets its own collection
            // rather than the repository's.
            return new ResumeExecutionCommand(processExecutionId,
                serverTaskId,
                spaceId,
                resumeTime,
                tenantTags,
                workerPoolsDtos,
                interruptions.ToList());
        }

        private async Task<IReadOnlyList<TagSet>> GetAllTagSets(CancellationToken cancellationToken)
        {
            // Runs with all permissions and reads through the full-table cache, so the tags
            // returned do not depend on the calling user's rights.
            return await tagSetDocumentStore
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query().ToListAsync(cancellationToken);
        }
    }
}
