/*
 * Project form model with editor template hints, plus a builder that maps a Core Project entity
 * onto it; Rebuild hands back the model it receives unchanged.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model;
using Newtonsoft.Json;

namespace Octopus.Portal.Models.Projects
{
    public class ProjectModel
    {
        public string Id { get; set; }
        
        [Required, Display(Name = "Project Name")] 
        [Editor("SingleLineText", "Forms")]
        public string Name { get; set; }

        /// <summary>
        /// The slug has its own editor template and no validation attributes.
        /// </summary>
        [Editor("Slug", "Forms")]
        public string Slug { get; set; }

        [Display(Name = "Description"), DataType(DataType.MultilineText)]
        [Editor("MultiLineText", "Forms")]
        public string Description { get; set; }

        public bool HasSteps { get; set; }
    }

    public class ProjectModelBuilder
    {
        public ProjectModel CreateFrom(Project entity)
        {
            return new ProjectModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Description = entity.Description,
                Slug = entity.Slug,
                HasSteps = entity.Steps.Count > 0
            };
        }

        public ProjectModel Rebuild(ProjectModel model)
        {
            return model;
        }
    }
}
