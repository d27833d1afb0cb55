/*
 * Carries a request to create several deployment targets in one space at once, answered with an
 * array of MachineResource. Each nested DeploymentTarget supplies only its own name, endpoint and
 * a few optional per-target values. Environments, target tags, tenants, tenant tags, machine
 * policy, tenanted mode and the health-check flag are set once and apply to the whole batch. The
 * contract is marked Experimental.
 */
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
[Experimental]
public class CreateMultipleDeploymentTargetsCommand : ICommand<CreateMultipleDeploymentTargetsCommand, MachineResource[]>, ISpaceScoped
{
    public CreateMultipleDeploymentTargetsCommand(SpaceId spaceId, DeploymentTarget[] deploymentTargets)
    {
        SpaceId = spaceId;
        DeploymentTargets = deploymentTargets;
        // The constructor fills all four reference collections with empty instances, so they are
        // never null after construction. EnvironmentIds and Roles still fail their MinLength(1)
        // rules until the caller adds at least one entry.
        EnvironmentIds = new ReadOnlyReferenceCollection<DeploymentEnvironmentId>();
        Roles = new ReferenceCollection();
        TenantIds = new ReadOnlyReferenceCollection<TenantId>();
        TenantTags = new ReadOnlyReferenceCollection();
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public DeploymentTarget[] DeploymentTargets { get; set; }

    [Optional]
    public MachinePolicyId? MachinePolicyId { get; set; }

    /// <summary>
    /// At least one environment is required for the whole batch.
    /// </summary>
    [Required]
    [MustHaveValidIds("Environments", 2000)]
    [MinLength(1, ErrorMessage = "Please select at least one environment for this deployment target.")]
    public ReadOnlyReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; }

    /// <summary>
    /// Each target tag must not contain a pipe, so a value such as "web|db" is rejected rather than
    /// split into two tags. At least one tag is required.
    /// </summary>
    [Required]
    [MustNotHaveValuesThatContain("|", "pipe ('|') characters")]
    [MustHaveValidIds(null, 2000)]
    [MinLength(1, ErrorMessage = "Please select or add at least one target tag (e.g. cluster, web, database, ...) for this deployment target.")]
    public ReferenceCollection Roles { get; set; }

    [Optional]
    public TenantedDeploymentMode? TenantedDeploymentParticipation { get; set; }

    [Optional]
    [MustHaveValidIds(null, 2000)]
    public ReadOnlyReferenceCollection<TenantId> TenantIds { get; set; }

    [Optional]
    public ReadOnlyReferenceCollection TenantTags { get; set; }

    /// <summary>
    /// False unless set, so the initial health check runs by default.
    /// </summary>
    [Optional]
    public bool SkipInitialHealthCheck { get; set; }

    /// <summary>
    /// Per-target values. Only Name and Endpoint are required and set through the constructor,
    /// while Slug, Thumbprint, Uri and IsDisabled stay unset unless assigned.
    /// </summary>
    [MessageContract]
    public class DeploymentTarget
    {
        public DeploymentTarget(string name, EndpointResource endpoint)
        {
            Name = name;
            Endpoint = endpoint;
        }

        /// <summary>
        /// Name is validated under the label "Display name".
        /// </summary>
        [Required]
        [MustBeAValidName("Display name", 200)]
        public string Name { get; set; }

        [Required]
        public EndpointResource Endpoint { get; set; }

        [Optional] public string Slug { get; set; }
        [Optional] public string Thumbprint { get; set; }
        [Optional] public string Uri { get; set; }
        [Optional] public bool IsDisabled { get; set; }
    }
}
