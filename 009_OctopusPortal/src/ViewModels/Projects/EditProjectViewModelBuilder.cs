/*
 * Prepares the project edit form model. For a null project it starts a blank model with a group
 * and an optional clone source; otherwise it copies the project's fields. Either way Rebuild then
 * fills the project group dropdown from the session.
 */
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Portal.Application.Extensions;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Projects
{
    public class EditProjectViewModelBuilder
    {
        readonly IDocumentSession session;

        public EditProjectViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// A blank defaultGroupId falls back to ProjectGroup.DefaultId; cloneProjectId is used only
        /// when no project is given.
        /// </summary>
        public EditProjectViewModel CreateFrom(Project project, string defaultGroupId = null, string cloneProjectId = null)
        {
            if (project == null)
            {
                var model = new EditProjectViewModel();
                model.ProjectGroupId = string.IsNullOrWhiteSpace(defaultGroupId)
                    ? ProjectGroup.DefaultId : defaultGroupId;
                model.CloneFromProjectId = cloneProjectId;

                Rebuild(model);

                return model;
            }
            else
            {
                var model = new EditProjectViewModel
                {
                    Id = project.Id,
                    Slug = project.Slug,
                    Name = project.Name,
                    Description = project.Description,
                    HasSteps = project.Steps.Count > 0,
                    IsDisabled = project.IsDisabled,
                    ProjectGroupId = project.ProjectGroupId,
                };

                Rebuild(model);

                return model;
            }
        }

        /// <summary>
        /// Only sets list properties and returns the same instance, so it can run on any model
        /// whose ProjectGroupId is already set.
        /// </summary>
        public EditProjectViewModel Rebuild(EditProjectViewModel model)
        {
            
            var groups = session.Query<ProjectGroup>()
                .WaitForAges()
                .FetchAll();

            var allEnvironments = session.Query<DeploymentEnvironment>()
                .WaitForAges()
                .FetchAll();

            // Ordering by IsDefault puts false first, so the default group sorts after all others,
            // which are ordered by name; ProjectGroupId is passed to WithSelection.
            model.ProjectGroups = groups
                .OrderBy(g => g.IsDefault)
                .ThenBy(g => g.Name)
                .Select(p => new SelectListItem { Value = p.Id, Text = p.Name })
                    .WithSelection(model.ProjectGroupId)
                    .ToList();

            return model;
        }
        
    }
}
