/*
 * Describes one project in the favourites contracts: its space, name, typed id, slug and logo URL,
 * all marked Required. The public constructor sets each property, while the protected
 * parameterless one leaves them all unset. Logo holds the resolved API route built by
 * GetProjectLogoLink.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    public class ProjectSummary
    {
        protected ProjectSummary()
        {
        }

        public ProjectSummary(
            SpaceId spaceId,
            string name,
            ProjectId id,
            string slug,
            string logo)
        {
            SpaceId = spaceId;
            Name = name;
            Id = id;
            Slug = slug;
            Logo = logo;
        }

        [Required]
        public ProjectId Id { get; set; }
        
        [Required]
        public string Name { get; set; }

        [Required]
        public string Slug { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public string Logo { get; set; }
    }
}
