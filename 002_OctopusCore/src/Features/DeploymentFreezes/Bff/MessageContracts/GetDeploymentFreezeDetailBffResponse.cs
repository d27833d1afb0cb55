/*
 * Defines the reply for a single freeze's detail: its id, name, status string, start and end
 * times, optional recurring schedule, owner and description, plus nested scope data. Project
 * scopes hold a project with its space, logo link and environment list. Tenant scopes hold a
 * tenant with a disabled flag and their own per-project entries built from the same project scope
 * type, so a tenant scope nests project scopes, which in turn nest environments. Every class here
 * only assigns its constructor arguments to properties, with no validation, and arrays are kept by
 * reference.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    public class GetDeploymentFreezeDetailBffResponse
    {
        [Required]
        public DeploymentFreezeId Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Status { get; set; }

        [Required]
        public DateTimeOffset Start { get; set; }

        [Required]
        public DateTimeOffset End { get; set; }

        [Optional]
        public RecurringScheduleResource? RecurringSchedule { get; set; }

        /// <summary>
        /// Defaults to an empty array, but the constructor overwrites it with whatever projects
        /// array is passed, so a null argument leaves it null.
        /// </summary>
        [Optional]
        public DeploymentFreezeScopeDetail<ProjectId>[] Project { get; set; } = Array.Empty<DeploymentFreezeScopeDetail<ProjectId>>();

        [Optional]
        public DeploymentFreezeTenantScopeDetail[] TenantScopes { get; set; } = Array.Empty<DeploymentFreezeTenantScopeDetail>();

        [Optional]
        public string? OwnerId { get; set; }

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// Each argument goes to the property of the same meaning. Note that the plural projects
        /// parameter lands in the singular Project property.
        /// </summary>
        public GetDeploymentFreezeDetailBffResponse(DeploymentFreezeId id,
                                                    string name,
                                                    string status,
                                                    DateTimeOffset start,
                                                    DateTimeOffset end,
                                                    DeploymentFreezeScopeDetail<ProjectId>[] projects,
                                                    DeploymentFreezeTenantScopeDetail[] tenantScopes,
                                                    RecurringScheduleResource? recurringSchedule,
                                                    string? ownerId,
                                                    string? description)
        {
            Id = id;
            Name = name;
            Status = status;
            Start = start;
            End = end;
            Project = projects;
            TenantScopes = tenantScopes;
            RecurringSchedule = recurringSchedule;
            OwnerId = ownerId;
            Description = description;
        }
    }

    /// <summary>
    /// T is limited to tiny-type identifiers. In this document it is used only with ProjectId, both
    /// for direct project scopes and for the projects nested under a tenant.
    /// </summary>
    public class DeploymentFreezeScopeDetail<T> where T : IIdTinyType
    {
        public T Id { get; set; }
        public string Name { get; set; }

        public SpaceId SpaceId { get; set; }
        public string? LogoLink { get; set; }

        public DeploymentFreezeDetailEnvironment[] Environments { get; set; }

        public DeploymentFreezeScopeDetail(T id, string name, SpaceId spaceId, string? logoLink, DeploymentFreezeDetailEnvironment[] environments)
        {
            Id = id;
            Name = name;
            Environments = environments;
            SpaceId = spaceId;
            LogoLink = logoLink;
        }
    }

    /// <summary>
    /// The constructor order differs from the property order below. Callers must pass isDisabled
    /// before projectEnvironments, and spaceId right after name.
    /// </summary>
    public class DeploymentFreezeTenantScopeDetail
    {
        public DeploymentFreezeTenantScopeDetail(TenantId id, string name, SpaceId spaceId, string? logoLink, bool isDisabled, DeploymentFreezeScopeDetail<ProjectId>[] projectEnvironments
        )
        {
            Id = id;
            Name = name;
            IsDisabled = isDisabled;
            SpaceId = spaceId;
            LogoLink = logoLink;
            ProjectEnvironments = projectEnvironments;
        }

        public TenantId Id { get; set; }
        public string Name { get; set; }
        public bool IsDisabled { get; set; }
        public SpaceId SpaceId { get; set; }
        public string? LogoLink { get; set; }

        /// <summary>
        /// Reuses the project scope type, so each entry pairs a project with its own environment
        /// list under this tenant rather than sharing the top-level Project array.
        /// </summary>
        public DeploymentFreezeScopeDetail<ProjectId>[] ProjectEnvironments { get; set; }
    }

    /// <summary>
    /// Pairs an environment id with its name. The same type is used by the environment search
    /// handler when it builds its result rows.
    /// </summary>
    public class DeploymentFreezeDetailEnvironment
    {
        public DeploymentEnvironmentId Id { get; set; }
        public string Name { get; set; }

        public DeploymentFreezeDetailEnvironment(DeploymentEnvironmentId id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
