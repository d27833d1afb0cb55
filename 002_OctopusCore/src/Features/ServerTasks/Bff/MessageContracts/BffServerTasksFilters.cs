/*
 * Extends the shared task filters with collection filters for tenants, tenant tags, runbooks,
 * environments and projects, each defaulting to an empty collection.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    public class BffServerTasksFilters : ServerTasksFilters
    {
        /// <summary>
        /// Defaults to an empty array, so code reading these filters gets an empty collection
        /// rather than null when the caller sets nothing.
        /// </summary>
        [Optional]
        public IReadOnlyCollection<TenantId> Tenants { get; set; } = Array.Empty<TenantId>();

        [Optional]
        public IReadOnlyCollection<string> TenantTags { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<string> Runbooks { get; set; } = Array.Empty<string>();

        [Optional]
        public IReadOnlyCollection<DeploymentEnvironmentId> Environments { get; set; } = Array.Empty<DeploymentEnvironmentId>();

        [Optional]
        public IReadOnlyCollection<ProjectId> Projects { get; set; } = Array.Empty<ProjectId>();

        string? Environment { get; set; }

        string? Project { get; set; }

        string? Tenant { get; set; }

        string? Runbook { get; set; }
    }
}
