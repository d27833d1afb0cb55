/*
 * Saves a package step from the edit form: finds the project by slug, checks the principal may
 * edit it, updates the step with the posted id or adds a new one, records which of the two
 * happened as a project-edited event, and commits everything in one SaveChanges call.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Extensions;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    public class SavePackageStepCommand
    {
        readonly IDocumentSession session;
        readonly IOctopusPrincipal principal;

        public SavePackageStepCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(EditPackageStepPostModel model)
        {
            // Single throws if no project, or more than one, has this slug.
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);

            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // A missing id gives null and a new step; a step of another type with this id makes
            // the cast throw.
            var step = (PackageStep) project.Steps.FirstOrDefault(s => s.Id == model.Id);

            if (step == null)
            {
                step = new PackageStep(model.NuGetPackageId, model.FeedId);
                project.Steps.Add(step);
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "added a new deployment step"});
            }
            else
                session.Store(new ProjectEditedEvent(project.Id, principal.Id) { Action = "edited a deployment step" });

            step.NuGetPackageId = model.NuGetPackageId;
            step.FeedId = model.FeedId;
            // Roles are replaced rather than merged, so roles left unselected are removed.
            step.DestinationRoles.Clear();
            step.DestinationRoles.AddRange(model.SelectedRoles);
            session.SaveChanges();
        }
    }
}
