/*
 * Maps a project into the edit form model, or gives an empty form when there is no project.
 */
using Octopus.Core.Model;

namespace Octopus.Portal.Models.Projects
{
    public class EditProjectViewModelBuilder
    {
        public EditProjectViewModel CreateFrom(Project project)
        {
            // The empty model has no Id, so IsExisting is false and the form is treated as a new
            // project.
            if (project == null)
                return new EditProjectViewModel();

            return new EditProjectViewModel
            {
                Id = project.Id,
                Slug = project.Slug,
                Name = project.Name,
                Description = project.Description,
                HasSteps = project.Steps.Count > 0
            };
        }
    }
}
