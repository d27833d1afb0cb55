/*
 * Describes the input for adding a deployment target to a space. Data-annotation attributes check
 * single properties, and Validate checks the tenant rule that spans several properties. Two
 * properties compute their values: Endpoint falls back to a listening tentacle endpoint built from
 * Thumbprint and Uri, and TenantedDeploymentParticipation reads as tenanted once tenants or tenant
 * tags are present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts
{
    /// <summary>
    /// Add a listening deployment target.
    /// </summary>
    [MessageContract]
    public class CreateDeploymentTargetCommand : ICommand<CreateDeploymentTargetCommand, CreateDeploymentTargetResponse>, ISpaceScoped, IValidatableObject
    {
        EndpointResource endpoint;
        TenantedDeploymentMode tenantedDeploymentParticipation;

        protected CreateDeploymentTargetCommand()
        {
        }

        /// <summary>
        /// Sets only the space, name, environments and roles, and every other property keeps its
        /// default. The tenant collections start empty rather than null.
        /// </summary>
        public CreateDeploymentTargetCommand(SpaceId spaceId, string name, ReferenceCollection<DeploymentEnvironmentId> environmentIds, ReferenceCollection roles)
        {
            SpaceId = spaceId;
            Name = name;
            EnvironmentIds = environmentIds;
            Roles = roles;
        }

        [Required]
        [MustBeAValidName("Display name", 200)]
        public string Name { get; set; }
        
        [Optional]
        public string Slug { get; set; }
        
        [Optional]
        public string Thumbprint { get; set; }
        
        [Optional]
        public string Uri { get; set; }
        
        [Optional]
        public bool IsDisabled { get; set; }

        /// <summary>
        /// An empty environment list fails MinLength(1), so validation rejects a target without at
        /// least one environment.
        /// </summary>
        [Required]
        [MinLength(1, ErrorMessage = "Please select at least one environment for this deployment target.")]
        [MustHaveValidIds("Environments")]
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = new ReferenceCollection<DeploymentEnvironmentId>();

        /// <summary>
        /// Besides needing at least one entry, no role value may contain a pipe character.
        /// </summary>
        [Required]
        [MinLength(1, ErrorMessage = "Please select or add at least one target tag (e.g. cluster, web, database, ...) for this deployment target.")]
        [MustHaveValidIds]
        [MustNotHaveValuesThatContain("|", "pipe ('|') characters")]
        public ReferenceCollection Roles { get; set; } = new ReferenceCollection();

        [Optional]
        public string MachinePolicyId { get; set; }

        [Optional]
        public EndpointResource Endpoint
        {
            // While no endpoint has been set, each read builds a new endpoint object, so changes
            // made to the returned object are not kept. Setting Endpoint to null brings back this
            // fallback.
            get => endpoint ?? new ListeningTentacleEndpointResource
            {
                Thumbprint = Thumbprint,
                Uri = Uri
            };
            set => endpoint = value;
        }

        [Optional]
        [MustHaveValidIds]
        public ReferenceCollection<TenantId> TenantIds { get; set; } = new ReferenceCollection<TenantId>();

        [Optional]
        public ReferenceCollection TenantTags { get; set; } = new ReferenceCollection();

        [Optional]
        public TenantedDeploymentMode TenantedDeploymentParticipation
        {
            get
            {
                var hasTenants = TenantIds.Any();
                var hasTenantTags = TenantTags.Any();
                // Example: a stored Untenanted with one tenant id and no tags reads as Tenanted.
                // With no tenants and no tags, the stored value is returned unchanged.
                if (tenantedDeploymentParticipation == TenantedDeploymentMode.Untenanted && (hasTenants || hasTenantTags))
                {
                    return TenantedDeploymentMode.Tenanted;
                }

                return tenantedDeploymentParticipation;
            }
            set => tenantedDeploymentParticipation = value;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public bool SkipInitialHealthCheck { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // The getter turns Untenanted into Tenanted only when tenants or tags exist, so this
            // error arises only when Tenanted was set directly and both tenant collections are
            // empty.
            if (TenantedDeploymentParticipation == TenantedDeploymentMode.Tenanted && !TenantIds.Any() && !TenantTags.Any())
            {
                yield return new ValidationResult("You must associate this item with tenants to use Tenanted deployment mode. You can associate it with certain tenants directly, or use tenant tags to associate it indirectly with any matching tenants.");
            }
        }
    }
}
