/*
 * Saves the email-step form onto its project. It finds the project by slug and checks edit
 * permission, then updates the matching step or adds a new one and records a ProjectEditedEvent.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Shared.Security;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    public class SaveEmailStepCommand
    {
        readonly IDocumentSession session;
        readonly IOctopusPrincipal principal;

        public SaveEmailStepCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(EditEmailStepModel model)
        {
            // Single throws unless exactly one project has the slug.
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug); 
            // Checked before any document is stored or changed.
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            var step = (EmailStep)project.Steps.FirstOrDefault(s => s.Id == model.Id);

            // No step with the posted Id means a new step is appended to the project, and the
            // event is worded as an addition.
            if (step == null)
            {
                step = new EmailStep();
                project.Steps.Add(step);

                session.Store(new ProjectEditedEvent(project.Id, principal.Id) { Action = "added a new deployment step" });
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) { Action = "edited a deployment step" });
            }

            step.Name = model.Name;
            step.To = model.To;
            step.Cc = model.Cc;
            step.Bcc = model.Bcc;
            step.Body = model.Body;
            step.Subject = model.Subject;
            step.IsHtml = model.IsHtml;
            step.Environments.ReplaceAll(model.SelectedEnvironments);

            // One SaveChanges commits the event and the changed project together.
            session.SaveChanges();
        }
    }
}
