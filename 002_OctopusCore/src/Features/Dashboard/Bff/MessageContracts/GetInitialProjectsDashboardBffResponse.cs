/*
 * Response contract for the initial projects dashboard: a page of project groups, each listing
 * lightweight project entries, plus total, page size and page count. Each project entry carries a
 * logo and disabled and frozen flags. The group and project types use primary constructors with
 * get-only properties, so each value is fixed at construction.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetInitialProjectsDashboardBffResponse
    {
        [Required]
        public List<InitialProjectsDashboardBffProjectGroupResource> ProjectGroups { get; set; } = null!;
        
        [Required]
        public int TotalResults { get; protected set; }
        
        [Required]
        public int ItemsPerPage { get; protected set; }

        [Required]
        public int NumberOfPages { get; protected set; }

        public GetInitialProjectsDashboardBffResponse(
            List<InitialProjectsDashboardBffProjectGroupResource> projectGroups,
            int totalResults,
            int itemsPerPage,
            int numberOfPages)
        {
            // The list is stored as given, not copied, so the response shares it with the caller.
            ProjectGroups = projectGroups;
            TotalResults = totalResults;
            ItemsPerPage = itemsPerPage;
            NumberOfPages = numberOfPages;
        }
    }

    /// <summary>
    /// TotalProjects is supplied separately from Projects and is not counted from it.
    /// </summary>
    public class InitialProjectsDashboardBffProjectGroupResource(
        ProjectGroupId id,
        string name,
        IEnumerable<InitialProjectsDashboardBffProjectResource> projects,
        int totalProjects)
    {
        [Required]
        public ProjectGroupId Id { get; } = id;
        
        [Required]
        public string Name { get; } = name;

        /// <summary>
        /// Kept as the passed sequence without ToList, so a deferred query is enumerated each time
        /// the property is read, including by serialization.
        /// </summary>
        public IEnumerable<InitialProjectsDashboardBffProjectResource> Projects { get; } = projects;
        
        [Required]
        public int TotalProjects { get; } = totalProjects;
    }

    public class InitialProjectsDashboardBffProjectResource(
        ProjectId id,
        string name,
        Href projectLogo,
        bool isDisabled,
        bool isFrozen)
    {
        [Required]
        public ProjectId Id { get; } = id;
        
        [Required]
        public string Name { get; } = name;
        
        [Required]
        public Href ProjectLogo { get; } = projectLogo;
        
        [Required]
        public bool IsDisabled { get; } = isDisabled;
        
        [Required]
        public bool IsFrozen { get; } = isFrozen;
    }
}
