/*
 * Handles ReleaseVersionChangedEvent eventually, on the message bus endpoint, by writing a
 * release's current version into every DeploymentHistory row for that release. It reads the
 * release first and stops with a warning if the release is gone. It then runs one parameterised
 * SQL update under a retry policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Releases.Rules.WhenAReleaseVersionIsChanged
{
    [Endpoint("MessageBusEndpoint")]
    public class DeploymentHistoryIsUpdated : IEventuallyHandleEvent<ReleaseVersionChangedEvent>
    {
        private readonly ILogger logger;
        private readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;
        private readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;

        public DeploymentHistoryIsUpdated(
            ILogger logger,
            IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore,
            IDocumentStore<Release, ReleaseId> releaseDocumentStore)
        {
            this.logger = logger;
            this.deploymentHistoryStore = deploymentHistoryStore;
            this.releaseDocumentStore = releaseDocumentStore;
        }

        public async Task Handle(ReleaseVersionChangedEvent e, CancellationToken cancellationToken)
        {
            // The version written comes from the stored release rather than the event, so the rows
            // receive whatever version is current when this runs.
            var release = await releaseDocumentStore.GetOrNullAsync(e.ReleaseId, cancellationToken);            
            if (release == null)
            {
                logger.Warning("Cannot update DeploymentHistory, Release {ReleaseId} not found", e.ReleaseId);
                return;
            }

            // Any exception triggers a retry, with up to five retries after the first attempt, so
            // the waits add up to 45 seconds. If the last retry also fails, the exception
            // propagates to the caller.
            var policy = Policy.Handle<Exception>()
                .WaitAndRetryAsync(5, 
                    i => TimeSpan.FromSeconds(i * 3), // Wait 3, 6, 9, 12, 15 seconds
                    (ex, span) => logger.Warning(ex, "Failed to update DeploymentHistory. Trying again in {Span} seconds...", span));

            await policy.ExecuteAsync(
                async ct => 
                {
                    // One statement updates every matching row directly, without loading history
                    // documents, and runs as the system runner. Values are passed as parameters
                    // rather than built into the SQL text.
                    await deploymentHistoryStore.AsSystemRunner().GetQueryExecutor().DbContext.Database.ExecuteNonQueryAsync(
                        "UPDATE [dbo].[DeploymentHistory] SET ReleaseVersion = @releaseVersion WHERE ReleaseId = @releaseId",
                        ct,
                        new CommandParameterValues { 
                            {"releaseVersion", release.Version},
                            {"releaseId", e.ReleaseId},
                        }
                    );
                }, cancellationToken
            );
        }
    }
}
