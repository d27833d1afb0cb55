/*
 * Builds the manual-step edit form model. CreateFrom copies a saved ManualStep's name,
 * instructions, authorizing group and environments, and CreateNew passes no step. Both end in
 * Rebuild, which a posted model can also go through again. Rebuild lists every environment and
 * every group, passing them through WithSelections and WithSelection with the model's chosen
 * environments and single chosen group.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditManualStepViewModelBuilder
    {
        readonly IDocumentSession session;

        public EditManualStepViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditManualStepViewModel CreateFrom(Project project, ManualStep step)
        {
            var model = new EditManualStepViewModel();

            if (step != null)
            {
                model.Id = step.Id;
                model.Name = step.Name;
                model.Instructions = step.Instructions;
                model.SelectedGroupId = step.AuthorizingGroupId;
                model.SelectedEnvironments = step.Environments;
            }

            Rebuild(model, project);

            return model;
        }

        public EditManualStepViewModel CreateNew(Project project)
        {
            return CreateFrom(project, null);
        }

        public EditManualStepViewModel Rebuild(EditManualStepViewModel model, Project project)
        {
            model.Slug = project.Slug;
            model.Project = ProjectResource.CreateFrom(project);
            // Unlike the email-step builder, no project-group filter is applied here, so all
            // environments are offered.
            model.Environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll().Select(e => new System.Web.Mvc.SelectListItem { Text = e.Name, Value = e.Id }).WithSelections(model.SelectedEnvironments).ToList();
            model.Groups = session.Query<Group>().WaitForAges().FetchAll().Select(e => new System.Web.Mvc.SelectListItem { Text = e.Name, Value = e.Id }).WithSelection(model.SelectedGroupId).ToList();
            return model;
        }
    }
}
