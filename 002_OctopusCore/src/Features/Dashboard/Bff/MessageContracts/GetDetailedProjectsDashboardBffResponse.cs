/*
 * Response contract for the detailed projects dashboard: a page of project groups, each holding
 * its projects and its environments. Each project lists environment entries that may carry a
 * dashboard deployment item and tenant progress counts. Paging figures and an IsFiltered flag
 * travel beside the groups. Every property has a protected setter, so values are fixed through
 * constructors. The parameterized constructors copy incoming sequences into new lists with ToList,
 * and the parameterless ones start any collections empty.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetDetailedProjectsDashboardBffResponse
    {
        /// <summary>
        /// Argument order is items, total, itemsPerPage, numberOfPages, isFiltered; the two page
        /// figures are both ints, so swapping them still compiles.
        /// </summary>
        public GetDetailedProjectsDashboardBffResponse(
            IEnumerable<DetailedProjectsDashboardBffProjectGroupResource> items, 
            int totalResults,
            int itemsPerPage, 
            int numberOfPages, 
            bool isFiltered)
        {
            // ToList snapshots the caller's sequence once, so a lazy query is evaluated here and
            // later changes to the source collection do not alter the response.
            ProjectGroups = items.ToList();
            TotalResults = totalResults;
            ItemsPerPage = itemsPerPage;
            NumberOfPages = numberOfPages;
            IsFiltered = isFiltered;
        }

        /// <summary>
        /// Leaves counts at zero and IsFiltered false but gives an empty list, so ProjectGroups is
        /// not null on a default instance.
        /// </summary>
        public GetDetailedProjectsDashboardBffResponse()
        {
            ProjectGroups = new List<DetailedProjectsDashboardBffProjectGroupResource>();
        }

        [Required]
        public List<DetailedProjectsDashboardBffProjectGroupResource> ProjectGroups { get; protected set; }

        [Required]
        public int TotalResults { get; protected set; }

        [Required]
        public int NumberOfPages { get; protected set; }

        [Required]
        public int ItemsPerPage { get; protected set; }

        [Required]
        public bool IsFiltered { get; protected set; }
    }

    /// <summary>
    /// One project row holding identity, logo, tenanted deployment mode, disabled and frozen flags,
    /// and its environment entries.
    /// </summary>
    public class DetailedProjectsDashboardBffProjectResource
    {
        public DetailedProjectsDashboardBffProjectResource()
        {
            Environments = new List<DetailedProjectsDashboardBffEnvironmentDeploymentsResource>();
        }

        public DetailedProjectsDashboardBffProjectResource(
            ProjectId id,
            string name,
            string slug,
            Href projectLogo,
            TenantedDeploymentMode tenantedDeploymentMode,
            bool isDisabled,
            IEnumerable<DetailedProjectsDashboardBffEnvironmentDeploymentsResource> environments,
            bool isFrozen)
        {
            Id = id;
            Name = name;
            Slug = slug;
            ProjectLogo = projectLogo;
            TenantedDeploymentMode = tenantedDeploymentMode;
            IsDisabled = isDisabled;
            Environments = environments.ToList();
            IsFrozen = isFrozen;
        }

        [Required]
        public ProjectId Id { get; protected set; } = null!;

        [Required]
        public string Name { get; protected set; } = null!;

        [Required]
        public string Slug { get; protected set; } = null!;

        [Required]
        public Href ProjectLogo { get; protected set; } = null!;

        [Required]
        public TenantedDeploymentMode TenantedDeploymentMode { get; protected set; }

        [Required]
        public bool IsDisabled { get; protected set; }

        /// <summary>
        /// Set to an empty list by the parameterless constructor, and to a copied list by the
        /// other.
        /// </summary>
        [Required]
        public List<DetailedProjectsDashboardBffEnvironmentDeploymentsResource> Environments { get; protected set; }

        [Required]
        public bool IsFrozen { get; protected set; }
    }

    /// <summary>
    /// TotalProjects is passed in and not derived from Projects, so it can differ from
    /// Projects.Count.
    /// </summary>
    public class DetailedProjectsDashboardBffProjectGroupResource
    {
        public DetailedProjectsDashboardBffProjectGroupResource()
        {
            Projects = new List<DetailedProjectsDashboardBffProjectResource>();
            Environments = new List<DetailedProjectsDashboardBffProjectGroupEnvironmentResource>();
        }

        public DetailedProjectsDashboardBffProjectGroupResource(
            ProjectGroupId id,
            string name,
            IEnumerable<DetailedProjectsDashboardBffProjectResource> projects,
            IEnumerable<DetailedProjectsDashboardBffProjectGroupEnvironmentResource> environments,
            int totalProjects)
        {
            Id = id;
            Name = name;
            Projects = projects.ToList();
            Environments = environments.ToList();
            TotalProjects = totalProjects;
        }

        [Required]
        public ProjectGroupId Id { get; protected set; } = null!;

        [Required]
        public string Name { get; protected set; } = null!;

        [Required]
        public List<DetailedProjectsDashboardBffProjectResource> Projects { get; protected set; }

        [Required]
        public List<DetailedProjectsDashboardBffProjectGroupEnvironmentResource> Environments { get; protected set; }

        [Required]
        public int TotalProjects { get; protected set; }
    }

    public class DetailedProjectsDashboardBffProjectGroupEnvironmentResource
    {
        public DetailedProjectsDashboardBffProjectGroupEnvironmentResource()
        {
        }

        public DetailedProjectsDashboardBffProjectGroupEnvironmentResource(DeploymentEnvironmentId id,
            string name)
        {
            Id = id;
            Name = name;
        }

        [Required]
        public DeploymentEnvironmentId Id { get; protected set; }

        [Required]
        public string Name { get; protected set; } = null!;
    }

    /// <summary>
    /// One environment cell of a project row; Deployment and TenantDeploymentProgress are both
    /// optional and stay null when not supplied.
    /// </summary>
    public class DetailedProjectsDashboardBffEnvironmentDeploymentsResource
    {
        public DetailedProjectsDashboardBffEnvironmentDeploymentsResource()
        {
        }

        public DetailedProjectsDashboardBffEnvironmentDeploymentsResource(DeploymentEnvironmentId id,
            string name,
            DashboardItemResource? deployment,
            TenantDeploymentProgress? tenantDeploymentProgress)
        {
            Deployment = deployment;
            TenantDeploymentProgress = tenantDeploymentProgress;
            Id = id;
            Name = name;
        }

        [Required]
        public DeploymentEnvironmentId Id { get; protected set; }

        [Required]
        public string Name { get; protected set; } = null!;

        [Optional]
        public DashboardItemResource? Deployment { get; protected set; }

        [Optional]
        public TenantDeploymentProgress? TenantDeploymentProgress { get; protected set; }
    }

    /// <summary>
    /// Three tenant deployment counts for one cell, stored as passed; the parameterless constructor
    /// leaves all three at zero.
    /// </summary>
    public class TenantDeploymentProgress
    {
        public TenantDeploymentProgress()
        {
        }

        public TenantDeploymentProgress(
            int completedDeployments,
            int totalDeployments,
            int totalConnectedTenants)
        {
            CompletedDeployments = completedDeployments;
            TotalDeployments = totalDeployments;
            TotalConnectedTenants = totalConnectedTenants;
        }

        [Required]
        public int CompletedDeployments { get; protected set; }

        [Required]
        public int TotalDeployments { get; protected set; }

        [Required]
        public int TotalConnectedTenants { get; protected set; }
    }
}
