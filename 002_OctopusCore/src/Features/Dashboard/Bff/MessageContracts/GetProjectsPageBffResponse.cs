/*
 * Response contract for the projects page: a page of project groups, each with its projects and
 * environments. Each project holds one entry per supplied environment, pairing it with a
 * deployment summary. Most resource properties are get-only and set by constructors, and each
 * collection argument is copied with ToList. Only the top-level response has a parameterless
 * constructor, which starts with no groups and zero counts.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectsPageBffResponse
    {
        [Required]
        public List<ProjectsPageBffProjectGroupResource> ProjectGroups { get; protected set; }

        [Required]
        public int TotalResults { get; protected set; }

        [Required]
        public int NumberOfPages { get; protected set; }

        [Required]
        public int ItemsPerPage { get; protected set; }

        /// <summary>
        /// Parameter order is items, total, itemsPerPage, numberOfPages; the two page figures are
        /// both ints, so swapping them still compiles.
        /// </summary>
        public GetProjectsPageBffResponse(IEnumerable<ProjectsPageBffProjectGroupResource> items, int totalResults, int itemsPerPage, int numberOfPages)
        {
            ProjectGroups = items.ToList();
            TotalResults = totalResults;
            NumberOfPages = numberOfPages;
            ItemsPerPage = itemsPerPage;
        }

        public GetProjectsPageBffResponse()
        {
            ProjectGroups = new List<ProjectsPageBffProjectGroupResource>();
        }
    }

    /// <summary>
    /// A project row; its Environments list is copied from the argument, so later changes to that
    /// sequence's source do not reach it.
    /// </summary>
    public class ProjectsPageBffProjectResource
    {
        public ProjectsPageBffProjectResource(
            ProjectId id,
            string name,
            string slug,
            Href projectLogo,
            TenantedDeploymentMode tenantedDeploymentMode,
            bool isDisabled,
            IEnumerable<ProjectsPageBffEnvironmentDeploymentResource> environments,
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
        public ProjectId Id { get; }

        [Required]
        public string Name { get; }

        [Required]
        public string Slug { get; }

        [Required]
        public Href ProjectLogo { get; }

        [Required]
        public TenantedDeploymentMode TenantedDeploymentMode { get; }

        [Required]
        public bool IsDisabled { get; }

        /// <summary>
        /// The only property on the row with a setter, and that setter is protected, so only a
        /// derived type can replace the list.
        /// </summary>
        [Required]
        public List<ProjectsPageBffEnvironmentDeploymentResource> Environments { get; protected set; }

        [Required]
        public bool IsFrozen { get; }
    }

    /// <summary>
    /// TotalProjects arrives as its own argument and is not computed from Projects, so the two can
    /// differ.
    /// </summary>
    public class ProjectsPageBffProjectGroupResource
    {
        public ProjectsPageBffProjectGroupResource(
            ProjectGroupId id,
            string name,
            IEnumerable<ProjectsPageBffProjectResource> projects,
            IEnumerable<ProjectsPageBffProjectGroupEnvironmentResource> environments,
            int totalProjects)
        {
            Id = id;
            Name = name;
            Projects = projects.ToList();
            Environments = environments.ToList();
            TotalProjects = totalProjects;
        }

        [Required]
        public ProjectGroupId Id { get; }

        [Required]
        public string Name { get; }

        [Required]
        public List<ProjectsPageBffProjectResource> Projects { get; }

        [Required]
        public List<ProjectsPageBffProjectGroupEnvironmentResource> Environments { get; }
        
        [Required]
        public int TotalProjects { get; }
    }

    public class ProjectsPageBffProjectGroupEnvironmentResource
    {
        public ProjectsPageBffProjectGroupEnvironmentResource(
            DeploymentEnvironmentId id,
            string name)
        {
            Id = id;
            Name = name;
        }

        [Required]
        public DeploymentEnvironmentId Id { get; }

        [Required]
        public string Name { get; }
    }

    /// <summary>
    /// Deployment is a required, non-nullable summary here, unlike the optional Deployment on the
    /// detailed dashboard's environment entry.
    /// </summary>
    public class ProjectsPageBffEnvironmentDeploymentResource
    {
        public ProjectsPageBffEnvironmentDeploymentResource(
            DeploymentEnvironmentId id,
            string name,
            ProjectsPageDeploymentResource deployment)
        {
            Id = id;
            Name = name;
            Deployment = deployment;
        }

        [Required]
        public DeploymentEnvironmentId Id { get; }

        [Required]
        public string Name { get; }

        [Required]
        public ProjectsPageDeploymentResource Deployment { get; }
    }
}
