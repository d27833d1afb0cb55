/*
 * Turns machine-category events with AutoIds in a given range into auto-deploy candidates. It
 * first loads the events through the event query. Then it groups them by the deployment target
 * each one refers to. Finally, inside a unit of work, it loads the enabled targets with those ids
 * and pairs each one with its own set of events. Events that name no target are dropped. When no
 * event names a target, no database work is done at all.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Extensions;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployMachineFinder : IAutoDeployMachineFinder
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        private readonly IGetEventsBetweenAutoIdsQuery eventsBetweenAutoIdsQuery;
        /// <summary>
        /// This is the id prefix of deployment target documents. It is worked out once in the
        /// constructor and used to pick out, from each event, the related document that is a
        /// target.
        /// </summary>
        private readonly string relatedDocumentPrefix;
        
        public AutoDeployMachineFinder(IDocumentPrefixProvider resolver,
            IUnitOfWorkExecutor unitOfWorkExecutor, IGetEventsBetweenAutoIdsQuery eventsBetweenAutoIdsQuery)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.eventsBetweenAutoIdsQuery = eventsBetweenAutoIdsQuery;
            this.relatedDocumentPrefix = resolver.GetPrefixFor<DeploymentTarget>();
        }

        public async Task<IReadOnlyCollection<AutoDeployMachine>> GetDeploymentTargetsThatHaveTriggeredBetweenAutoIds(long? fromAutoId, long? toAutoId, CancellationToken cancellationToken)
        {
            // Only categories in the machine event group are asked for, so events of any other
            // kind never reach the grouping step.
            var events = await eventsBetweenAutoIdsQuery.Execute(fromAutoId, toAutoId, cancellationToken, EventGroup.Machine.GetCategories().ToArray());

            return await GetDeploymentTargetsThatHaveTriggered(events, cancellationToken);
        }

        private async Task<IReadOnlyCollection<AutoDeployMachine>> GetDeploymentTargetsThatHaveTriggered(IEnumerable<Event> events, CancellationToken cancellationToken)
        {
            // The group key is the related target id, or the default when the event has none.
            // ToHashSet gathers each machine's events into a set.
            var eventsGroupedByMachineId = events
                .GroupBy(@event => @event.GetRelatedDocumentOrDefault(relatedDocumentPrefix))
                .Select(grouping => new
                {
                    MachineId = grouping.Key,
                    Events = grouping.ToHashSet()
                })
                .Where(x => !string.IsNullOrWhiteSpace(x.MachineId))
                .ToList();

            // Returning early skips opening a unit of work and running a query with an empty id
            // list.
            if (!eventsGroupedByMachineId.Any())
                return Enumerable.Empty<AutoDeployMachine>().ToList();

            return await unitOfWorkExecutor.Execute<IDocumentStore<DeploymentTarget, string>, List<AutoDeployMachine>>(
                async (deploymentTargetDocumentStore,ct) =>
                {
                    var machineIds = eventsGroupedByMachineId.Select(m => m.MachineId).ToReferenceCollection();

                    // Only enabled targets come back. An id whose target is disabled or no longer
                    // exists produces no candidate, even though it had events.
                    var deploymentTargets = await deploymentTargetDocumentStore.AsReadOnly().Query()
                        .FilterByEnabled()
                        .FilterByIds(machineIds)
                        .ToListAsync(ct);

                    // Each loaded target is matched to the group whose MachineId equals its Id.
                    // That group's event set becomes the candidate's triggering events.
                    return deploymentTargets.Select(x => new AutoDeployMachine(x, eventsGroupedByMachineId.First(m => m.MachineId == x.Id).Events)).ToList();
                },
                cancellationToken, nameof(GetDeploymentTargetsThatHaveTriggered));
        }
    }
}
