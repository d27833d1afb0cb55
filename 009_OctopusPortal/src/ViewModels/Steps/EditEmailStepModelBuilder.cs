/*
 * Builds the email-step edit form model. CreateFrom copies a saved EmailStep's fields onto a new
 * model, and CreateNew does the same with no step. Both end in Rebuild, which fills the project
 * details and the environment choices. A posted model can also go through Rebuild again, since it
 * only adds lists and project data and leaves the entered fields as they are.
 */
using System;
using System.Linq;
using Raven.Client;
using Octopus.Core.Model;
using Octopus.Portal.Models;
using Octopus.Core.Model.Security;
using Octopus.Core.Model.Events;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditEmailStepModelBuilder
    {
        readonly IDocumentSession session;

        public EditEmailStepModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public EditEmailStepModel CreateFrom(EmailStep step, Project project)
        {
            var model = new EditEmailStepModel();

            if (step != null)
            {
                model.Id = step.Id;
                model.Name = step.Name;
                model.To = step.To;
                model.Cc = step.Cc;
                model.Bcc = step.Bcc;
                model.Subject = step.Subject;
                model.Body = step.Body;
                model.IsHtml = step.IsHtml;
                model.SelectedEnvironments = step.Environments;
            }

            Rebuild(model, project);

            return model;
        }

        public EditEmailStepModel CreateNew(Project project)
        {
            return CreateFrom(null, project);
        }

        public EditEmailStepModel Rebuild(EditEmailStepModel model, Project project)
        {
            var projectGroup = session.Load<ProjectGroup>(project.ProjectGroupId);

            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();

            // An empty group list means every environment is offered; otherwise only the group's
            // environments stay. For example, a group listing just env-1 turns fetched env-1 and
            // env-2 into env-1 alone.
            if (projectGroup.Environments.Count > 0)
                environments.RemoveWhere(e => !projectGroup.Environments.Contains(e.Id));

            model.Slug = project.Slug;
            model.Project = ProjectResource.CreateFrom(project);
            model.Environments = environments.Select(e => new System.Web.Mvc.SelectListItem { Text = e.Name, Value = e.Id }).WithSelections(model.SelectedEnvironments).ToList();
            return model;
        }
    }
}
