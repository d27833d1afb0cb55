/*
 * Saves a script deployment step posted for a project found by slug, using the same order as the
 * manual step command: load, permission check, event, field update, then one SaveChanges.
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
    public class SaveScriptStepCommand
    {
        private readonly IDocumentSession session;
        private readonly IOctopusPrincipal principal;

        public SaveScriptStepCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(EditScriptStepModel model)
        {
            // Single throws unless exactly one project has this slug.
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);

            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // A missing id gives null and a new ScriptStep; an id held by another step type makes
            // the cast throw.
            var step = (ScriptStep)project.Steps.FirstOrDefault(s => s.Id == model.Id);
            if (step == null)
            {
                step = new ScriptStep(model.Name, model.Script);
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

            step.Name = model.Name;
            step.Script = model.Script;
            // The posted role selection goes into the step's destination roles; nothing is
            // persisted until SaveChanges below.
            step.DestinationRoles.ReplaceAll(model.SelectedRoles);

            session.SaveChanges();
        }
    }
}
