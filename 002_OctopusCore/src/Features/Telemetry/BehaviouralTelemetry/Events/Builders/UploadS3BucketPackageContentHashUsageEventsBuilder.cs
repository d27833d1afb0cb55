/*
 * Reports how enabled AWS S3 upload actions in a deployment's process set their package options.
 * Build loads the deployment and then its process, and returns an empty list if either is missing.
 * Unlike the step builder, it does not filter on the deployment event type, so any deployment
 * event is processed. Each resolved action of type Octopus.AwsUploadS3 that is enabled and whose
 * package options property evaluates to non-null yields one event. That property's JSON is
 * deserialised into file selection properties, alongside the deploying user, project, action id
 * and current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Aws.UploadS3.Validation;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class UploadS3BucketPackageContentHashUsageEventsBuilder : IBuildAnalyticsEvents<DeploymentEvent, UploadS3BucketPackageOptionsUsageEvent>
    {
        private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        private readonly IDocumentStore<Deployment, DeploymentId> deploymentStore;
        private readonly IClock clock;

        public UploadS3BucketPackageContentHashUsageEventsBuilder(
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IDocumentStore<Deployment, DeploymentId> deploymentStore,
            IClock clock)
        {
            this.deploymentProcessStore = deploymentProcessStore;
            this.deploymentStore = deploymentStore;
            this.clock = clock;
        }

        public async Task<IReadOnlyList<UploadS3BucketPackageOptionsUsageEvent>> Build(DeploymentEvent deploymentEvent, CancellationToken cancellationToken)
        {
            var deployment = await deploymentStore.GetOrNullAsync(deploymentEvent.DeploymentId, cancellationToken);
            if (deployment == null)
                return Array.Empty<UploadS3BucketPackageOptionsUsageEvent>();

            var deploymentProcess = await deploymentProcessStore.GetOrNullAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), cancellationToken);
            if (deploymentProcess == null)
                return Array.Empty<UploadS3BucketPackageOptionsUsageEvent>();

            // The package options property is evaluated twice, once in the filter and once for
            // deserialisation. Malformed JSON makes JsonConvert throw, which fails the whole build
            // instead of skipping that action. ToArray creates the events once, before returning.
            return deploymentProcess.GetAllResolvedActions()
                .Where(z => z.ActionType == "Octopus.AwsUploadS3" && z.Enabled && z.Properties.GetAndEvaluate("Octopus.Action.Aws.S3.PackageOptions") != null)
                .Select(action => new UploadS3BucketPackageOptionsUsageEvent(
                    deployment.DeployedById.ToUserId(),
                    deployment.ProjectId,
                    action.Id,
                    JsonConvert.DeserializeObject<S3FileSelectionProperties>(action.Properties.GetAndEvaluate("Octopus.Action.Aws.S3.PackageOptions")),
                    clock.GetUtcTime())
                ).ToArray();
        }
    }
}
