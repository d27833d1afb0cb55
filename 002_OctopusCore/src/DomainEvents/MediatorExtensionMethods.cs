/*
 * Wraps IMediator in extension methods that turn domain objects and identifiers into event
 * messages and publish them. Each method builds one event, publishes it with the caller's
 * cancellation token and awaits completion, and no state is kept between calls. The class and each
 * method carry Obsolete with a shared message, so every caller is warned and pointed to publishing
 * events directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DomainEvents.MessageContracts.Events;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.DomainEvents
{
    [Obsolete(MediatorExtensionMethods.ObsoleteMessage)]
    public static class MediatorExtensionMethods
    {
        /// <summary>
        /// Kept const so that the attribute arguments on the class and on every method can
        /// reference it.
        /// </summary>
        public const string ObsoleteMessage = "Please publish events directly. This additional layer of abstraction causes more confusion than it's worth.";

        [Obsolete(ObsoleteMessage)]
        public static async Task RaiseAutoDeployEvent(
            this IMediator mediator,
            AutoDeployEventType eventType,
            ReleaseId releaseId,
            SpaceId spaceId,
            IReadOnlyList<DeploymentTarget> deploymentTargets,
            CancellationToken cancellationToken,
            string details = null)
        {
            // Only target ids travel in the event. An empty target list gives an empty id list,
            // while a null list makes Select throw ArgumentNullException before anything is
            // published.
            var idList = deploymentTargets.Select(x => x.Id).ToList();
            // Details is applied through its init accessor because the V2 constructor takes no
            // details argument.
            var releasedEvent = new AutoDeployEventV2(eventType, releaseId, spaceId, idList) { Details = details };
            await mediator.Publish(releasedEvent, cancellationToken);
        }

        [Obsolete(ObsoleteMessage)]
        public static async Task RaiseDeploymentEvent(
            this IMediator mediator,
            DeploymentEventType eventType,
            DeploymentId deploymentId,
            CorrelationId taskLogCorrelationId,
            CancellationToken cancellationToken)
        {
            var deploymentEvent = new DeploymentEvent(eventType, deploymentId, taskLogCorrelationId);
            await mediator.Publish(deploymentEvent, cancellationToken);
        }

        [Obsolete(ObsoleteMessage)]
        public static async Task RaiseRunbookRunEvent(
            this IMediator mediator,
            RunbookRunEventType eventType,
            RunbookRun runbookRun,
            CorrelationId taskLogCorrelationId,
            CancellationToken cancellationToken)
        {
            // The runbook and run ids are converted with ToRunbookId and ToRunbookRunId. TenantId
            // is not a constructor argument, so it is set in the initializer.
            var evt = new RunbookRunEventV2(
                runbookRun.SpaceId,
                runbookRun.ProjectId,
                runbookRun.RunbookId.ToRunbookId(),
                runbookRun.Id.ToRunbookRunId(),
                runbookRun.EnvironmentId,
                taskLogCorrelationId,
                eventType)
            {
                TenantId = runbookRun.TenantId
            };
            await mediator.Publish(evt, cancellationToken);
        }

        [Obsolete(ObsoleteMessage)]
        public static async Task RaiseBuildInformationEvent(
            this IMediator mediator,
            BuildInformationEventType eventType,
            string packageVersionBuildInformationId,
            CancellationToken cancellationToken)
        {
            // The build information record is identified only by its string id, which is passed
            // through unchanged.
            var evt = new BuildInformationEvent(eventType, packageVersionBuildInformationId);
            await mediator.Publish(evt, cancellationToken);
        }
    }
}
