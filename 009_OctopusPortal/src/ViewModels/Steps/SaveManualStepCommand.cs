/*
 * Saves a manual deployment step posted for a project found by slug, and creates the step when the
 * posted id matches none. The project is loaded and the edit permission checked first. A
 * ProjectEditedEvent saying whether a step was added or edited is then stored, and the step's
 * fields are copied from the model. One SaveChanges call writes the project and the event
 * together.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    public class SaveManualStepCommand
    {
        private readonly IDocumentSession session;
        private readonly IOctopusPrincipal principal;

        public SaveManualStepCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(EditManualStepPostModel model)
        {
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // A missing id yields null, which selects the add branch; an id held by a step that is
            // not a ManualStep makes the cast throw.
            var step = (ManualStep)project.Steps.FirstOrDefault(s => s.Id == model.Id);
            if (step == null)
            {
                step = new ManualStep(model.Name, model.Instructions);
                project.Steps.Add(step);

                session.Store(new ProjectEditedEvent(project.Id, principal.Id)
                {
                    Action = "added a new deployment step"
                });
            }
            else
            {
                session.Store(new ProjectEditedEvent(project.Id, principal.Id)
                {
                    Action = "edited a deployment step"
                });
            }

            // These run in both branches so an existing step takes the posted values; for a new
            // step they repeat the constructor arguments.
            step.Name = model.Name;
            step.Instructions = model.Instructions;
            step.Environments.ReplaceAll(model.SelectedEnvironments);
            step.AuthorizingGroupId = model.SelectedGroupId;

            session.SaveChanges();
        }
    }
}
