/*
 * Reorders a project's steps to follow the posted id order, after an edit permission check, and
 * saves.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Models.Steps
{
    public class SortStepsCommand
    {
        private readonly Raven.Client.IDocumentSession session;

        public SortStepsCommand(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(Project project, string[] ids)
        {
            OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // Ids missing from the array give -1 and sort first. OrderBy is stable, so ids [b, a]
            // over steps a, b, c give c, b, a.
            var sorted = project.Steps.OrderBy(p => Array.IndexOf(ids, p.Id)).ToList();
            project.Steps.Clear();
            foreach (var step in sorted)
            {
                project.Steps.Add(step);
            }
            session.SaveChanges();
        }
    }
}
