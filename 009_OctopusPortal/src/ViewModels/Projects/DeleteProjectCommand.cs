/*
 * Deletes a project by id after checking the caller is an administrator, saving the change in one
 * SaveChanges call.
 */
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Projects
{
    public class DeleteProjectCommand
    {
        readonly IDocumentSession session;

        public DeleteProjectCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string id)
        {
            // Runs before any loading, so a caller who fails the check never reaches the delete.
            OctopusPrincipal.Current.VerifyIsOctopusAdministrator();

            var project = session.Load<Project>(id);
            session.Delete(project);
            session.SaveChanges();
        }
    }
}
