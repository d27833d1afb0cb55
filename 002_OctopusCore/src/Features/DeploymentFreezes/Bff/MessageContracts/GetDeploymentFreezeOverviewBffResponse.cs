/*
 * Shapes the overview reply: a total freeze count, an optional filtered count, one summary row per
 * freeze, and reference data for building filters. Each row wraps its projects and tenants in
 * SummaryView containers of scope entries, and each scope entry wraps its environments the same
 * way, so lists nest from freeze to scope to environment. Collection and string properties start
 * non-null (empty arrays, empty strings or a new object), so a freshly built instance has no null
 * lists to guard against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts
{
    [MessageContract]
    [Experimental]
    public class GetDeploymentFreezeOverviewBffResponse
    {
        public GetDeploymentFreezeOverviewBffResponse()
        {
        }

        [Required]
        public int TotalDeploymentFreezeCount { get; set; }

        /// <summary>
        /// Nullable, unlike the required total, so a reply can leave the filtered count unset.
        /// </summary>
        [Optional]
        public int? FilteredDeploymentFreezeCount { get; set; }

        [Required]
        public DeploymentFreezeOverview[] DeploymentFreezes { get; set; } = Array.Empty<DeploymentFreezeOverview>();

        [Required]
        public DeploymentFilterOverview Filters { get; set; } = new();
    }

    public class DeploymentFreezeOverview
    {
        public DeploymentFreezeId Id { get; set; }
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";

        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }

        /// <summary>
        /// Starts as a SummaryView over an empty array, so a row built without scopes still exposes
        /// a non-null container.
        /// </summary>
        public SummaryView<DeploymentFreezeScopeOverview<ProjectId>> Projects { get; set; } = new SummaryView<DeploymentFreezeScopeOverview<ProjectId>>(Array.Empty<DeploymentFreezeScopeOverview<ProjectId>>());
        public SummaryView<DeploymentFreezeScopeOverview<TenantId>> Tenants { get; set; } = new SummaryView<DeploymentFreezeScopeOverview<TenantId>>(Array.Empty<DeploymentFreezeScopeOverview<TenantId>>());
        public RecurringScheduleResource? RecurringSchedule { get; set; }

        public bool HasMissingResourceDueToPermissions { get; set; }
        public string? OwnerId { get; set; }

        /// <summary>
        /// A plain nullable string here, unlike the SpaceId tiny type used by the detail scope
        /// classes.
        /// </summary>
        public string? SpaceId { get; set; }

        public string? Description { get; set; }

        public bool IsUnscoped { get; set; }
    }

    public class DeploymentFilterOverview
    {
        public IEnumerable<ReferenceDataItem<ProjectId>> Projects { get; set; } = Array.Empty<ReferenceDataItem<ProjectId>>();
        public IEnumerable<TenantResource> Tenants { get; set; } = Array.Empty<TenantResource>();
        public IEnumerable<ReferenceDataItem<DeploymentEnvironmentId>> Environments { get; set; } = Array.Empty<ReferenceDataItem<DeploymentEnvironmentId>>();
        /// <summary>
        /// Get-only with four fixed values, so it cannot be assigned. A new status only appears in
        /// the filter list if it is added to this array.
        /// </summary>
        public IEnumerable<string> Status { get; } = new[] { "Active", "Scheduled", "Expired", "Unscoped" };
    }

    /// <summary>
    /// A generic name-and-id pair with no constraint on T. Name defaults to empty and Id to the
    /// default of T.
    /// </summary>
    public class ReferenceDataItem<T>
    {
        public string Name { get; set; } = string.Empty;
        public T Id { get; set; }
    }

    public class DeploymentFreezeScopeOverview<T> where T : IIdTinyType
    {
        public string Name { get; set; } = "";

        public T Id { get; set; }

        public SummaryView<DeploymentFreezeOverviewEnvironment> Environments { get; set; } = new SummaryView<DeploymentFreezeOverviewEnvironment>(Array.Empty<DeploymentFreezeOverviewEnvironment>());

        public bool IsDisabled { get; set; }
    }

    public class DeploymentFreezeOverviewEnvironment
    {
        public DeploymentEnvironmentId Id { get; set; }
        public string Name { get; set; } = "";
    }
}
