/*
 * Returns the sample lifecycle, reusing any lifecycle already stored under the sample name, or
 * else creating it through a mediator command. A new lifecycle has three phases built from the
 * first three supplied environments, taken as development, staging and production in that order.
 * The caller must pass at least three environments in that order when creation is needed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Onboarding;

public class SampleProjectLifecycleService
{
    readonly IMediator mediator;
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public SampleProjectLifecycleService(
        IMediator mediator,
        IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.mediator = mediator;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    /// <summary>
    /// The lookup filters on name alone, so an existing lifecycle is returned unchanged. Its phases
    /// are not checked against the given environments or space.
    /// </summary>
    public async Task<LifecycleResource> GetOrCreateLifecycle(SpaceId spaceId, IReadOnlyList<EnvironmentResource> environments, CancellationToken cancellationToken)
    {
        var lifecycle = await lifecycleDocumentStore.Query().Where(x => x.Name == SampleProjectConstants.LifecycleName)
            .FirstOrDefaultAsync(cancellationToken);
        // When a match exists, the environment list is never indexed, so even an empty list works
        // on this path.
        if (lifecycle != null)
            return lifecycle.ToLifecycleResource();

        // A new lifecycle keeps releases and deployed files on targets for 30 days. The caller
        // receives the LifecycleResource from the command's response.
        return (await mediator.Do<CreateLifecycleCommand, CreateLifecycleResponse>(new CreateLifecycleCommand(SampleProjectConstants.LifecycleName, spaceId)
            {
                Description = "Lifecycles give you control over the way releases get promoted between environments.",
                ReleaseRetentionPolicy = new RetentionPeriod(30, RetentionUnit.Days),
                TentacleRetentionPolicy = new RetentionPeriod(30, RetentionUnit.Days),
                Phases = new List<PhaseResource>()
                {
                    new()
                    {
                        // Development and Production are optional targets, deployed by hand.
                        // Staging is an automatic target, so releases are promoted to it without a
                        // manual step. A list with fewer than three environments fails at one of
                        // these indexes.
                        Name = "Manually deploy to Development",
                        OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>()
                        {
                            environments[0].Id.ToDeploymentEnvironmentId()
                        }
                    },

                    new()
                    {
                        Name = "Auto-promote to Staging",
                        AutomaticDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>()
                        {
                            environments[1].Id.ToDeploymentEnvironmentId()
                        }
                    },

                    new()
                    {
                        Name = "Manually promote to Production",
                        OptionalDeploymentTargets = new ReferenceCollection<DeploymentEnvironmentId>()
                        {
                            environments[2].Id.ToDeploymentEnvironmentId()
                        }
                    }
                }
            },
            cancellationToken)).LifecycleResource;
    }
}
