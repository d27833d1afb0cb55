/*
 * Reorders a project's steps to match an id list from the client, after checking edit permission,
 * then records a project-edited event and saves.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Extensions;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    public class SortStepsCommand
    {
        readonly IDocumentSession session;
        readonly IOctopusPrincipal principal;

        public SortStepsCommand(IDocumentSession session, IOctopusPrincipal principal)
        {
            this.session = session;
            this.principal = principal;
        }

        public void Execute(Project project, string[] ids)
        {
            principal.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // IndexOf returns -1 for ids not in the array and OrderBy is stable, so unlisted steps
            // move to the front in their old order: steps A,B,C with ids [C,A] become B,C,A.
            var reordered = project.Steps.OrderBy(p => Array.IndexOf(ids, p.Id)).ToList();
            // The sorted copy is made with ToList before Clear, so clearing the list loses no
            // steps.
            project.Steps.Clear();
            foreach (var step in reordered)
            {
                project.Steps.Add(step);
            }

            session.Store(new ProjectEditedEvent(project.Id, principal.Id) {Action = "changed the order of deployment steps"});
            session.SaveChanges();
        }
    }
}
