/*
 * Finds or creates the ephemeral environment a release deploys into, naming it from the channel's
 * template. The lookup, creation and success audit event all run in one unit-of-work call that
 * supplies the environment store, parent store, slug provider and event store. A name already used
 * under the same parent returns the existing environment and stores no event. Any exception,
 * including a parent mismatch, is recorded as a failure event in its own separate unit-of-work
 * call and then rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Spaces;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Time;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public class EphemeralEnvironmentCreator : IEphemeralEnvironmentCreator
    {
        /// <summary>
        /// Runs each delegate with the stores named as its type arguments; it is used twice, once
        /// for creation and once for the failure event.
        /// </summary>
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IClock clock;

        public EphemeralEnvironmentCreator(IUnitOfWorkExecutor unitOfWorkExecutor,
            IClock clock)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.clock = clock;
        }

        /// <summary>
        /// Repeat calls return the same environment when the template yields the same name and the
        /// parent matches.
        /// </summary>
        public async Task<EphemeralDeploymentEnvironment> GetOrCreateEphemeralEnvironment(Release release,
            Project project,
            Channel channel,
            EphemeralEnvironmentLifecycle lifecycle,
            CancellationToken cancellationToken)
        {
            // StartActivity returns null when nothing is listening, which is why every later call
            // on activity is null-conditional.
            using var activity = ActivitySources.Default.StartActivity("EphemeralEnvironmentCreator.GetOrCreateEphemeralEnvironment", ActivityKind.Internal);
            activity?.AddTag("octopus.project_id", release.ProjectId);
            activity?.AddTag("octopus.release_id", release.Id);

            try
            {
                return await unitOfWorkExecutor.Execute<IDocumentStore<EphemeralDeploymentEnvironment, string>, IReadOnlyDocumentStore<ParentDeploymentEnvironment, string>, ISlugProvider<StaticDeploymentEnvironment, string>, IEventStore, EphemeralDeploymentEnvironment>(
                    async (ephemeralEnvironmentDocumentStore, parentEnvironmentDocumentStore, slugProvider, eventStore, ct) =>
                    {
                        // The template is evaluated against the release, so releases on one
                        // channel share an environment only when they produce the same name.
                        var ephemeralEnvironmentName = EphemeralEnvironmentNameTemplateEvaluator.Evaluate(channel.EphemeralEnvironmentNameTemplate, release);

                        // Matches on name alone within the release's space and takes the first
                        // hit, using a read-only view with all permissions.
                        var existingEphemeralEnvironments = await ephemeralEnvironmentDocumentStore
                            .AsUserWithAllPermissions()
                            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                            .AsReadOnly()
                            .Query()
                            .Where(x => x.Name == ephemeralEnvironmentName)
                            .FirstOrDefaultAsync(ct);
                        
                        if (existingEphemeralEnvironments is not null)
                        {
                            // Example: an existing environment under parent A with a lifecycle
                            // pointing at parent B throws here, and the outer catch turns that
                            // into a failure event.
                            if (existingEphemeralEnvironments.ParentEnvironmentId != lifecycle.ParentEnvironmentId.Value)
                            {
                                throw new DomainException($"An ephemeral environment with the name '{ephemeralEnvironmentName}' already exists but is associated with a different parent environment. Change the ephemeral environment name template on the associated channel to avoid conflicts.");
                            }
                            
                            activity?.AddEvent(new("Ephemeral environment already exists"));
                            activity?.AddTag("octopus.environment_id", existingEphemeralEnvironments.Id);
                            return existingEphemeralEnvironments;
                        }

                        // The parent is loaded as a full object because the new environment is
                        // constructed from it, not just from its ID.
                        var parentEnvironment = await parentEnvironmentDocumentStore
                            .AsUserWithAllPermissions()
                            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                            .GetAsync(lifecycle.ParentEnvironmentId.Value, ct);
                        var id = await ephemeralEnvironmentDocumentStore.AllocateId(ct);
                        // The slug is scoped to StaticDeploymentEnvironment in the release's
                        // space, so ephemeral environments draw slugs from that same space-wide
                        // scope.
                        var staticDeploymentEnvironmentSlug = await slugProvider.DeriveSlugFromName(ephemeralEnvironmentName, SlugScoping.ForSpace<StaticDeploymentEnvironment>(release.SpaceId), ct);
                        var environment = new EphemeralDeploymentEnvironment(
                            release.SpaceId,
                            id.ToDeploymentEnvironmentId(),
                            parentEnvironment,
                            ephemeralEnvironmentName,
                            staticDeploymentEnvironmentSlug,
                            clock.GetUtcTime(),
                            null);

                        // The success event below is stored through the same unit-of-work call as
                        // this Add.
                        await ephemeralEnvironmentDocumentStore.Add(environment, ct);

                        activity?.AddEvent(new("Ephemeral environment created"));
                        activity?.AddTag("octopus.environment_id", environment.Id);

                        await CreateAnStoreEphemeralEnvironmentCreationSucceededEvent(release, project, channel, environment, eventStore, ct);
                        
                        return environment;
                    }, cancellationToken, nameof(GetOrCreateEphemeralEnvironment));
            }
            catch (Exception e)
            {
                // Uses the original token and a fresh unit-of-work call rather than the one that
                // threw.
                await StoreEphemeralEnvironmentCreationFailedEvent(release, project, channel, e, cancellationToken);
                // A bare throw keeps the original stack trace; if storing the failure event throws
                // instead, that exception propagates in its place.
                throw;
            }
        }

        /// <summary>
        /// Builds the audit message with linked references to the environment, project, release and
        /// channel; the caller passes its own event store so the event joins the creating unit of
        /// work.
        /// </summary>
        static async Task CreateAnStoreEphemeralEnvironmentCreationSucceededEvent(Release release, Project project, Channel channel, EphemeralDeploymentEnvironment environment,
            IEventStore eventStore, CancellationToken cancellationToken)
        {
            var builder = Event.Build(EventCategory.EphemeralEnvironmentCreationSucceeded, project.SpaceId)
                .Append("Ephemeral environment ")
                .AppendReference(environment.Name, environment.Id)
                .Append(" created for project ")
                .AppendReference(project.Name, project.Id)
                .Append(" triggered by release ")
                .AppendReference(release.Version, release.Id)
                .Append(" in channel ")
                .AppendReference(channel.Name, channel.Id);

            await eventStore.StoreAsync(builder, cancellationToken);
        }

        async Task StoreEphemeralEnvironmentCreationFailedEvent(Release release, Project project, Channel channel, Exception ex, CancellationToken cancellationToken)
        {
            // Opens its own unit-of-work call that asks only for an event store, independent of
            // the creation call that failed.
            await unitOfWorkExecutor.Execute<IEventStore>(async (es, ct) =>
            {
                var builder = Event.Build(EventCategory.EphemeralEnvironmentCreationFailed, project.SpaceId)
                    .Append("Ephemeral environment creation failed for project ")
                    .AppendReference(project.Name, project.Id)
                    .Append(" triggered by release ")
                    .AppendReference(release.Version, release.Id)
                    .Append(" in channel ")
                    .AppendReference(channel.Name, channel.Id)
                    .Append(" with error: ")
                    .Append(ex.Message);

                await es.StoreAsync(builder, ct);
            }, cancellationToken, nameof(StoreEphemeralEnvironmentCreationFailedEvent));
        }
    }
}
