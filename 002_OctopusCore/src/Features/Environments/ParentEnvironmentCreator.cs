/*
 * Creates parent deployment environments, each paired with an ephemeral environment lifecycle.
 * When creating, it allocates an id and takes the slug from the parameters or derives it from the
 * name. It sets the sort order to the count of parent and static environments, then builds a
 * lifecycle named and slugged after the environment. The two are linked before either is stored.
 * CreateOrClone either creates a new pair or reuses an existing parent, giving it a lifecycle only
 * when it lacks one. The lifecycle store is always used with all permissions.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments;

public class ParentEnvironmentCreator
{
    readonly IDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore;
    readonly ISlugProvider<ParentDeploymentEnvironment, string> environmentSlugProvider;
    readonly IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore;
    readonly ISlugProvider<EphemeralEnvironmentLifecycle, string> lifecycleSlugProvider;

    public ParentEnvironmentCreator(IDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore,
                                    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> baseEnvironmentStore,
                                    ISlugProvider<ParentDeploymentEnvironment, string> environmentSlugProvider,
                                    IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore,
                                    ISlugProvider<EphemeralEnvironmentLifecycle, string> lifecycleSlugProvider)
    {
        this.parentEnvironmentStore = parentEnvironmentStore;
        this.baseEnvironmentStore = baseEnvironmentStore;
        this.environmentSlugProvider = environmentSlugProvider;
        this.lifecycleStore = lifecycleStore;
        this.lifecycleSlugProvider = lifecycleSlugProvider;
    }

    /// <summary>
    /// With only space and name given, the other parameters keep their defaults: no slug or
    /// description, guided failure off, and a null rule, which becomes the default deprovisioning
    /// rule.
    /// </summary>
    public async Task<(ParentDeploymentEnvironment environment, EphemeralEnvironmentLifecycle lifecycle)> Create(SpaceId spaceId,
                                                                                                                 string name,
                                                                                                                 CancellationToken cancellationToken)
    {
        return await Create(new ParentEnvironmentCreatorParameters(spaceId, name), cancellationToken);
    }

    public async Task<(ParentDeploymentEnvironment environment, EphemeralEnvironmentLifecycle lifecycle)> Create(ParentEnvironmentCreatorParameters parameters,
                                                                                                                 CancellationToken cancellationToken)
    {
        var environment = await CreateParentEnvironment(parameters, cancellationToken);
        var lifecycle = await CreateLifecycle(environment, cancellationToken);

        // The link is made before Add so the stored environment already carries the lifecycle's
        // id. The lifecycle is built from the environment, so the environment must exist first.
        environment.ChangeLifecycle(lifecycle);

        await parentEnvironmentStore.Add(environment, cancellationToken);
        await lifecycleStore.AsUserWithAllPermissions().Add(lifecycle, cancellationToken);

        return (environment, lifecycle);
    }

    /// <summary>
    /// A selection by name creates a new parent environment with its lifecycle; a selection by id
    /// takes the existing parent environment and its lifecycle, giving it one when it has none.
    /// </summary>
    public async Task<(ParentDeploymentEnvironment environment, EphemeralEnvironmentLifecycle lifecycle)> CreateOrClone(SpaceId spaceId,
                                                                                                                        ParentEnvironmentSelection selection,
                                                                                                                        CancellationToken cancellationToken)
    {
        // A null ExistingId means a new environment by name, and NewName is then taken as set.
        if (selection.ExistingId is null)
            return await Create(spaceId, selection.NewName!, cancellationToken);

        var environment = await parentEnvironmentStore.GetAsync(selection.ExistingId.Value, cancellationToken);
        // An environment that already has a lifecycle is returned with it, and nothing is written.
        if (environment.LifecycleId is not null)
            return (environment, await lifecycleStore.AsUserWithAllPermissions().GetAsync(environment.LifecycleId.Value, cancellationToken));

        // Here the lifecycle is added before the existing environment is updated with its id, the
        // reverse of the order in Create.
        var lifecycle = await CreateLifecycle(environment, cancellationToken);
        environment.ChangeLifecycle(lifecycle);

        await lifecycleStore.AsUserWithAllPermissions().Add(lifecycle, cancellationToken);
        await parentEnvironmentStore.Update(environment, cancellationToken);

        return (environment, lifecycle);
    }

    async Task<ParentDeploymentEnvironment> CreateParentEnvironment(ParentEnvironmentCreatorParameters parameters, CancellationToken cancellationToken)
    {
        var id = await parentEnvironmentStore.AllocateId(cancellationToken);

        // An explicit slug wins; otherwise one is derived from the name within the space.
        var slug = parameters.Slug ?? await environmentSlugProvider.DeriveSlugFromName(parameters.Name, SlugScoping.ForSpace<ParentDeploymentEnvironment>(parameters.SpaceId), cancellationToken);

        var environment = new ParentDeploymentEnvironment(parameters.SpaceId, id.ToDeploymentEnvironmentId(), parameters.Name, slug, parameters.Description);
        // New environments go after the existing ones. For example, 3 static and 2 parent
        // environments give a sort order of 5.
        environment.ChangeSortOrder(await CalculateSortOrder(cancellationToken));
        environment.ChangeGuidedFailure(parameters.UseGuidedFailure);

        environment.ChangeAutomaticDeprovisioningRule(parameters.AutomaticDeprovisioningRule?.ToAutomaticDeprovisioningRule() ?? AutomaticDeprovisioningRule.Default);

        return environment;
    }

    /// <summary>
    /// The lifecycle takes the environment's space and name and a slug derived from that name. It
    /// holds a reference to the environment, and both trailing arguments are passed as null.
    /// </summary>
    async Task<EphemeralEnvironmentLifecycle> CreateLifecycle(ParentDeploymentEnvironment environment, CancellationToken cancellationToken)
    {
        var lifecycleId = await lifecycleStore.AllocateId(cancellationToken);
        var lifecycleSlug = await lifecycleSlugProvider.DeriveSlugFromName(environment.Name, SlugScoping.ForSpace<EphemeralEnvironmentLifecycle>(environment.SpaceId), cancellationToken);

        return new EphemeralEnvironmentLifecycle(environment.SpaceId, lifecycleId.ToLifecycleId(), environment.Name,
            lifecycleSlug,
            environment,
            null, null);
    }

    /// <summary>
    /// Only Parent and Static types are counted; environments of any other type do not move the
    /// sort order.
    /// </summary>
    async Task<int> CalculateSortOrder(CancellationToken cancellationToken)
    {
        return await baseEnvironmentStore.Query()
            .Where(env => env.Type == DeploymentEnvironmentType.Parent || env.Type == DeploymentEnvironmentType.Static)
            .CountAsync(cancellationToken);
    }
}
