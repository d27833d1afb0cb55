/*
 * Defines the message contract for modifying an existing deployment target, plus the response that
 * carries the resulting machine resource. Data annotation attributes on the command hold the input
 * rules, such as at least one environment and one target tag, and no pipe characters in tags.
 * Collection properties start empty rather than null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.MachinePolicies;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts
{
    [MessageContract]
    public class ModifyDeploymentTargetCommand : ICommand<ModifyDeploymentTargetCommand, ModifyDeploymentTargetResponse>, ISpaceScoped
    {
        protected ModifyDeploymentTargetCommand() { }

        public ModifyDeploymentTargetCommand(SpaceId spaceId, MachineId machineId, string name, ReferenceCollection<DeploymentEnvironmentId> environmentIds, ReferenceCollection roles)
        {
            SpaceId = spaceId;
            MachineId = machineId;
            Name = name;
            EnvironmentIds = environmentIds;
            Roles = roles;
        }

        /// <summary>
        /// An empty collection fails the minimum length of one even though it passes the required
        /// check.
        /// </summary>
        [Required, MinLength(1, ErrorMessage = "Please select at least one environment for this deployment target."), MustHaveValidIds("Environments")]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; }

        [Required, MustBeAValidName("Display name")]
        public string Name { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public MachineId MachineId { get; set; }

        /// <summary>
        /// Roles defaults to an empty collection, so an omitted value passes the required check but
        /// fails the minimum length. Any entry containing '|' is rejected.
        /// </summary>
        [Required]
        [MinLength(1, ErrorMessage = "Please select or add at least one target tag (e.g. cluster, web, database, ...) for this deployment target.")]
        [MustNotHaveValuesThatContain("|", "pipe ('|') characters")]
        [MustHaveValidIds]
        public ReferenceCollection Roles { get; set; } = new ReferenceCollection();

        [Optional]
        public TenantedDeploymentMode TenantedDeploymentParticipation { get; set; }

        [Optional]
        public string Slug { get; set; }

        [Optional]
        public string Thumbprint { get; set; }

        [Optional]
        public string Uri { get; set; }

        [Optional]
        public bool IsDisabled { get; set; }

        /// <summary>
        /// Starts empty, so a command with no tenants holds an empty collection rather than null.
        /// </summary>
        [Optional]
        [MustHaveValidIds]
        public ReferenceCollection<TenantId> TenantIds { get; set; } = new ReferenceCollection<TenantId>();

        /// <summary>
        /// Also starts empty, so leaving tenant tags out gives an empty collection.
        /// </summary>
        [Optional]
        public ReferenceCollection TenantTags { get; set; } = new ReferenceCollection();

        [Optional]
        public MachinePolicyId MachinePolicyId { get; set; }

        [Optional]
        public EndpointResource Endpoint { get; set; }
    }

    [MessageContract]
    public class ModifyDeploymentTargetResponse
    {
        protected ModifyDeploymentTargetResponse() { }

        public ModifyDeploymentTargetResponse(MachineResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// The only payload of the response. The public constructor sets it from the supplied
        /// resource.
        /// </summary>
        [Required]
        public MachineResource Resource { get; set; }
    }
}
