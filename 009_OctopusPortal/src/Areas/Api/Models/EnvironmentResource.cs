/*
 * Maps a DeploymentEnvironment to an API resource and back. CreateFrom copies the entity's fields
 * and adds a self link and a Machines link. ApplyChanges writes only the edited name and
 * description onto an existing entity.
 */
using Octopus.Core.Model;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Areas.Api.Models
{
    public class EnvironmentResource:IResource
    {
        public string Id { get; set; }

        [Required(ErrorMessage = "Please enter a name")]
        [StringLength(50)]
        public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }

        public LinkCollection Links { get; set; }

        public static EnvironmentResource CreateFrom(DeploymentEnvironment environment, UrlHelper url)
        {
            var resource = new EnvironmentResource
            {
                Id = environment.Id,
                Name = environment.Name,
                Description = environment.Description,
                SortOrder = environment.SortOrder,
            };
            // The self link is built from the entity's Id, and the Machines link passes that same
            // Id as the environment route value.
            resource.Links = new LinkCollection(url.Action("Get", "Environments", new { Area = "Api", id = resource.Id }));
            resource.Links.Add("Machines", url.Action("Index", "Machines", new { Area = "Api", environment = resource.Id } ));
            return resource;
        }

        public DeploymentEnvironment ApplyChanges(DeploymentEnvironment environment)
        {
            environment.Name = Name;
            // A null description is stored as an empty string. SortOrder stays as the entity
            // already has it.
            environment.Description = Description ?? string.Empty;
            return environment;
        }
    }
}
