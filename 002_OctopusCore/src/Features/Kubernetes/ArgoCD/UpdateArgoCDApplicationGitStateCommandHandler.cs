/*
 * Records the Git state an ArgoCD application's sources are expected to be at, then announces the
 * change. The handler does nothing while the feature toggle is off, finds the application by
 * gateway id and name, and writes one state document per valid source index. It creates that
 * document on the first report and replaces its expected state on later ones. Once the sources are
 * processed, it publishes one event with the application's space and id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Serilog;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class UpdateArgoCDApplicationGitStateCommandHandler(
        IDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> gitStateStore,
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> argoCDApplicationStore,
        IMediator mediator,
        VerifyArgoCDApplicationHealthFeatureToggle featureToggle,
        ILogger logger) : IHandleCommand<UpdateArgoCDApplicationGitStateCommand, UpdateArgoCDApplicationGitStateResponse>
    {
        public async Task<UpdateArgoCDApplicationGitStateResponse> Handle(UpdateArgoCDApplicationGitStateCommand command, CancellationToken cancellationToken)
        {
            // When the toggle is off, it returns an empty response without reading or writing any
            // document.
            if (!await featureToggle.IsEnabled(cancellationToken))
            {
                return new UpdateArgoCDApplicationGitStateResponse();
            }

            // The gateway id and application name together are expected to match at most one
            // application.
            var application = await argoCDApplicationStore.Query()
                .Where(a => a.ArgoCDGatewayId == command.GatewayId && a.Name == command.ApplicationName)
                .SingleOrDefaultAsync(cancellationToken);

            // When no application matches, it logs a warning and stops, and no event is published.
            if (application == null)
            {
                logger.Warning("ArgoCD application '{ApplicationName}' not found for gateway '{GatewayId}'. Git sync state will not be recorded.",
                    command.ApplicationName, command.GatewayId);
                return new UpdateArgoCDApplicationGitStateResponse();
            }

            foreach (var source in command.Sources)
            {
                // Only indexes within the application's source list are accepted: with 2 sources,
                // only 0 and 1 pass. Any other entry is logged and skipped, and the loop carries
                // on with the remaining sources.
                if (source.SourceIndex < 0 || source.SourceIndex >= application.ApplicationSources.Count)
                {
                    logger.Warning("Invalid sourceIndex {SourceIndex}. Application '{ApplicationName}' has {SourceCount} source(s).",
                        source.SourceIndex, command.ApplicationName, application.ApplicationSources.Count);
                    continue;
                }

                // The message's file entries are turned into model values before they go into the
                // state document.
                var replacedFiles = source.ReplacedFiles.Select(f => new FileHash(f.FilePath, f.Content)).ToList();
                var patchedFiles = source.PatchedFiles.Select(f => new FileJsonPatch(f.FilePath, f.Content)).ToList();

                // The state is keyed by the application id and source index pair, and the first
                // match is taken.
                var state = await gitStateStore.Query()
                    .Where(s => s.ArgoCDApplicationId == application.Id && s.ArgoCDApplicationSourceIndex == source.SourceIndex)
                    .FirstOrDefaultAsync(cancellationToken);

                // On the first report, a new document with a freshly allocated id is added. Later
                // reports overwrite the commit and file lists on the existing document.
                if (state == null)
                {
                    var id = await gitStateStore.AllocateId(cancellationToken);
                    var newState = new ArgoCDApplicationSourceGitState(id, application, source.SourceIndex, source.CommitSha, replacedFiles, patchedFiles);
                    await gitStateStore.Add(newState, cancellationToken);
                }
                else
                {
                    state.ChangeExpectedState(source.CommitSha, replacedFiles, patchedFiles);
                    await gitStateStore.Update(state, cancellationToken);
                }

                logger.Information("Recorded git state for ArgoCD application '{ApplicationName}' source {SourceIndex}: commit {CommitSha}",
                    command.ApplicationName, source.SourceIndex, source.CommitSha);
            }

            // Published once after the loop, even when the source list is empty or every entry was
            // skipped.
            await mediator.Publish(new ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1(application.SpaceId, application.Id), cancellationToken);

            return new UpdateArgoCDApplicationGitStateResponse();
        }
    }
}
