/*
 * Applies a modify command to a parent deployment environment and keeps the name of its ephemeral
 * environment lifecycle in step. The handler loads the environment and queries, with all
 * permissions, for the lifecycle that belongs to it. It then maps the command onto the environment
 * and stores it. If a lifecycle was found, it renames and stores that lifecycle too. The response
 * is built from the updated environment.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Environments;

public class ModifyParentEnvironmentCommandHandler : IHandleCommand<ModifyParentEnvironmentCommand, ModifyParentEnvironmentResponse>
{
    readonly IDocumentStore<ParentDeploymentEnvironment, string> modelDocumentStore;
    readonly IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleDocumentStore;

    public ModifyParentEnvironmentCommandHandler(IDocumentStore<ParentDeploymentEnvironment, string> modelDocumentStore, IDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleDocumentStore)
    {
        this.modelDocumentStore = modelDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<ModifyParentEnvironmentResponse> Handle(ModifyParentEnvironmentCommand command, CancellationToken cancellationToken)
    {
        var parentEnvironment = await modelDocumentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);

        // FirstOrDefaultAsync yields null when no lifecycle belongs to this parent, and picks the
        // first if several match.
        var lifecycle = await lifecycleDocumentStore.AsUserWithAllPermissions().Query()
            .WhereLifecycleIsForParentEnvironment(command.EnvironmentId)
            .FirstOrDefaultAsync(cancellationToken);

        MapCommandToParentDeploymentEnvironment(command, parentEnvironment, cancellationToken);

        await modelDocumentStore.Update(parentEnvironment, cancellationToken);

        // Without a lifecycle only the environment is changed; the rename is skipped.
        if (lifecycle != null)
        {
            lifecycle.Name = command.Name;
            await lifecycleDocumentStore.AsUserWithAllPermissions().Update(lifecycle, cancellationToken);
        }

        return new ModifyParentEnvironmentResponse(
            parentEnvironment.Id.ToDeploymentEnvironmentId(),
            parentEnvironment.SpaceId,
            parentEnvironment.Name,
            parentEnvironment.Slug,
            parentEnvironment.SortOrder,
            parentEnvironment.UseGuidedFailure,
            parentEnvironment.AutomaticDeprovisioningRule.ToAutomaticDeprovisioningRuleResource())
        {
            Description = parentEnvironment.Description
        };
    }

    /// <summary>
    /// Description, name, guided failure and the deprovisioning rule are always overwritten, and a
    /// null rule becomes AutomaticDeprovisioningRule.Default. Sort order and slug change only when
    /// the command supplies them.
    /// </summary>
    static void MapCommandToParentDeploymentEnvironment(ModifyParentEnvironmentCommand command, ParentDeploymentEnvironment target, CancellationToken cancellationToken)
    {
        target.ChangeDescription(command.Description);
        target.ChangeName(command.Name);
        target.ChangeGuidedFailure(command.UseGuidedFailure);
        target.ChangeAutomaticDeprovisioningRule(command.AutomaticDeprovisioningRule?.ToAutomaticDeprovisioningRule() ?? AutomaticDeprovisioningRule.Default);

        // A null SortOrder keeps the current sort order; a value, including 0, replaces it.
        if (command.SortOrder is { } newSortOrder)
        {
            target.ChangeSortOrder(newSortOrder);
        }

        if (command.Slug != null)
        {
            target.ChangeSlug(command.Slug);
        }
    }
}
