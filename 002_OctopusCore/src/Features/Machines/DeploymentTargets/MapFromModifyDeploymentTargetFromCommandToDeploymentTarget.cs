/*
 * Applies a ModifyDeploymentTargetCommand onto an existing DeploymentTarget in place.
 * MapFromCommand runs a fixed sequence of steps. It sets roles, then target tags derived from
 * those roles, then tenanted mode and tenant tags, slug and name. It then sets the disabled state,
 * publishing an event when that state flips. Tenant ids, environment ids, the endpoint and the
 * machine policy come last. The helper methods check the command and throw DomainException for
 * invalid combinations, so a failure can leave earlier changes already applied to the passed
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.TargetTags;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;
using Octopus.CoreUtilities.Extensions;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

public class MapFromModifyDeploymentTargetFromCommandToDeploymentTarget
{
    readonly ICreateEndpointFromEndpointResource endpointCreator;
    readonly ICanonicalTagNameMapper canonicalTagNameMapper;
    readonly IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
    readonly IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    readonly IMediator mediator;
    readonly IOctopusPrincipalInternal principal;
    /// <summary>
    /// Read once from the toggle at construction, so this instance keeps the value it saw then.
    /// </summary>
    readonly bool dontNormalizeRoles;
    readonly ITargetTagMapper targetTagMapper;
    readonly ITagAssignmentValidator tagAssignmentValidator;
    /// <summary>
    /// Kept as the toggle object and checked on each MapFromCommand call.
    /// </summary>
    readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

    public MapFromModifyDeploymentTargetFromCommandToDeploymentTarget(
        ICreateEndpointFromEndpointResource endpointCreator,
        ICanonicalTagNameMapper canonicalTagNameMapper,
        IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
        IMediator mediator,
        IOctopusPrincipalInternal principal,
        DontNormalizeRolesHackFeatureToggle dontNormalizeRolesHackFeatureToggle,
        IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        ITargetTagMapper targetTagMapper,
        ITagAssignmentValidator tagAssignmentValidator,
        TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
    {
        this.endpointCreator = endpointCreator;
        this.canonicalTagNameMapper = canonicalTagNameMapper;
        this.machinePolicyDocumentStore = machinePolicyDocumentStore;
        this.environmentDocumentStore = environmentDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.mediator = mediator;
        this.principal = principal;
        this.dontNormalizeRoles = dontNormalizeRolesHackFeatureToggle.IsEnabled;
        this.targetTagMapper = targetTagMapper;
        this.tagAssignmentValidator = tagAssignmentValidator;
        this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
    }

    public async Task MapFromCommand(ModifyDeploymentTargetCommand command, DeploymentTarget existing, CancellationToken cancellationToken)
    {
        // Roles are computed first because the next step derives target tags from them. ToList
        // fixes one list that both ChangeRoles and MapRolesToTargetTags use.
        var calculatedRoles = (await MapRoles(command, existing, cancellationToken)).ToList();
        existing.ChangeRoles(calculatedRoles);

        var targetTags = await targetTagMapper.MapRolesToTargetTags(existing, calculatedRoles, cancellationToken);
        // Tag assignments are validated against the Target scope only when the toggle is on and at
        // least one tag was mapped. The tags are still applied when the toggle is off.
        if (targetTagSetsFeatureToggle.IsEnabled && targetTags.Any())
        {
            var tagIdsOrNamesOnRequest = targetTags.Select(t => t.TagId.ToTagCanonicalIdOrName()).ToList();
            tagAssignmentValidator.ValidateAndConvertTagAssignments(tagIdsOrNamesOnRequest, TagSetScopes.Target);
        }

        existing.ChangeTags(targetTags);

        // The mode is computed from the command's tenant ids and tags, before SetTenants replaces
        // the target's tenant ids.
        existing.ChangeTenantedDeploymentParticipation(CalculateMode(command, existing));
        existing.ChangeTenantTags(command.TenantTags.Select(canonicalTagNameMapper.GetTagIdFromCanonicalTagName));
        // A null or empty slug in the command keeps the current slug.
        existing.ChangeSlug(command.Slug.IsNullOrEmpty() ? existing.Slug : command.Slug);
        existing.ChangeName(command.Name);

        // The comparison runs before Disable or Enable, so the event is published only when the
        // state really flips, and it is published before the entity changes.
        if (existing.IsDisabled != command.IsDisabled)
        {
            await mediator.Publish(new MachineIsDisabledChangedEvent(existing.Id.ToMachineId(), command.IsDisabled, principal.Id.ToUserId(), existing.SpaceId), cancellationToken);
        }

        if (command.IsDisabled)
        {
            existing.Disable();
        }
        else
        {
            existing.Enable();
        }

        await SetTenants(command, existing, cancellationToken);
        await SetEnvironments(command, existing, cancellationToken);

        // An explicit endpoint wins. Otherwise CalculateEndpoint builds a listening tentacle
        // endpoint, and the creator also receives the target's current endpoint.
        var calculatedEndpoint = CalculateEndpoint(command);
        var endpoint = await endpointCreator.Create(calculatedEndpoint, existing.Endpoint, cancellationToken);

        existing.ChangeEndpoint(endpoint);
        // A null result leaves the target's current machine policy unchanged.
        var calculatedMachinePolicyId = await CalculateMachinePolicyId(command.Endpoint?.CommunicationStyle, command.MachinePolicyId, cancellationToken);
        if (calculatedMachinePolicyId != null)
        {
            existing.ChangeMachinePolicy(calculatedMachinePolicyId.Value);
        }
    }

    /// <summary>
    /// When the sets differ, the command's roles are returned as given, or normalized by
    /// DeploymentTargetTagHelper unless the toggle says not to. When they match, the existing roles
    /// come back sorted. For example, existing {web, db} and command [db, web] are equal sets, so
    /// the result is [db, web].
    /// </summary>
    async Task<IReadOnlyCollection<string>> MapRoles(ModifyDeploymentTargetCommand command, DeploymentTarget existing, CancellationToken cancellationToken)
    {
        if (!existing.Roles.SetEquals(command.Roles))
            return dontNormalizeRoles ? command.Roles : await DeploymentTargetTagHelper.NormalizeRoles(deploymentTargetDocumentStore, command.Roles, cancellationToken);

        // Roles may have different order, but in the end we expect it to be the same set
        return [.. existing.Roles.AsEnumerable().Order()];
    }

    /// <summary>
    /// Requires both Uri and Thumbprint when the command carries no endpoint. Missing either one
    /// throws before any endpoint is created.
    /// </summary>
    EndpointResource CalculateEndpoint(ModifyDeploymentTargetCommand command)
    {
        var endpoint = command.Endpoint;
        if (endpoint == null)
        {
            if (command.Uri == null || command.Thumbprint == null)
            {
                throw new DomainException("Must specify a Uri and Thumbprint when no explicit endpoint is specified");
            }

            endpoint = new ListeningTentacleEndpointResource { Thumbprint = command.Thumbprint, Uri = command.Uri };
        }

        return endpoint;
    }

    /// <summary>
    /// An Untenanted request that still lists tenants or tenant tags is upgraded. For example, if
    /// the existing mode is Untenanted and the request lists one tenant id, the result is Tenanted;
    /// a non-Untenanted existing mode is kept as is. A Tenanted request with neither tenants nor
    /// tags throws. Any other case returns the requested mode.
    /// </summary>
    TenantedDeploymentMode CalculateMode(ModifyDeploymentTargetCommand command, DeploymentTarget existing)
    {
        if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted
            && (command.TenantIds.Any() || command.TenantTags.Any()))
        {
            // If this is not a tenanted deployment, and we have tenanting, default to 'tenanted'
            return existing.TenantedDeploymentParticipation != TenantedDeploymentMode.Untenanted
                ? existing.TenantedDeploymentParticipation
                : TenantedDeploymentMode.Tenanted;
        }

        // If this is a tenanted deployment, but has no tenant, then throw
        if (command.TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted
            && (!command.TenantIds.Any() && !command.TenantTags.Any()))
        {
            throw new DomainException("You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
        }

        return command.TenantedDeploymentParticipation;
    }

    /// <summary>
    /// A requested policy id must exist, or the method throws. Without one, endpoint styles that
    /// can have a policy get the default policy, and a missing default throws. Styles that cannot
    /// have a policy get null.
    /// </summary>
    async Task<MachinePolicyId?> CalculateMachinePolicyId(CommunicationStyle? endpointCommunicationStyle, MachinePolicyId? requestedPolicyId, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(requestedPolicyId?.Value))
        {
            var policy = await machinePolicyDocumentStore.GetOrNullAsync(requestedPolicyId.Value, cancellationToken);
            if (policy is null)
            {
                throw new DomainException($"MachinePolicy '{requestedPolicyId}' does not exist");
            }

            return requestedPolicyId;
        }

        if (MachinePolicy.CanHaveAMachinePolicy(endpointCommunicationStyle))
        {
            // The query is materialized with ToList before selecting ids, and FirstOrDefault takes
            // the first default policy returned.
            var defaultPolicyId = machinePolicyDocumentStore.Query()
                .Where(x => x.IsDefault)
                .ToList()
                .Select(x => x.Id)
                .FirstOrDefault();
            if (defaultPolicyId != null)
                return defaultPolicyId.ToMachinePolicyId();

            throw new DomainException(CommonValidationMessages.MachinePolicy.DefaultPolicyMissingText);
        }

        return null;
    }

    /// <summary>
    /// A null or empty list clears the tenants. Otherwise the ids are looked up through an
    /// all-permissions view of the tenant store before the command's ids are assigned.
    /// </summary>
    async Task SetTenants(ModifyDeploymentTargetCommand source, DeploymentTarget target, CancellationToken ct)
    {
        if (source.TenantIds.IsNullOrEmpty())
        {
            target.ChangeTenantIds(Array.Empty<TenantId>());
            return;
        }

        var validTenants = source.TenantIds.Select(e => e.Value).ToList();
        await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(validTenants, ct);

        target.ChangeTenantIds(source.TenantIds);
    }

    /// <summary>
    /// Works the same way as SetTenants, but for environments: null or empty clears them, and
    /// otherwise a lookup under all permissions runs before the command's ids are assigned.
    /// </summary>
    async Task SetEnvironments(ModifyDeploymentTargetCommand source, DeploymentTarget target, CancellationToken ct)
    {
        if (source.EnvironmentIds.IsNullOrEmpty())
        {
            target.ChangeEnvironmentIds(Array.Empty<DeploymentEnvironmentId>());
            return;
        }

        var invalidEnvironments = source.EnvironmentIds.Select(e => e.Value).ToList();
        await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(invalidEnvironments, ct);

        target.ChangeEnvironmentIds(source.EnvironmentIds.ToList());
    }
}
