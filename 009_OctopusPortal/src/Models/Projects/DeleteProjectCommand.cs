/*
 * Deletes a project for administrators and persists the deletion at once.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Raven.Client;

namespace Octopus.Portal.Models.Projects
{
    public class DeleteProjectCommand
    {
        private readonly IDocumentSession session;

        public DeleteProjectCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(string id)
        {
            OctopusPrincipal.Current.VerifyIsOctopusAdministrator();

            var project = session.Load<Project>(id);
            session.Delete(project);
            // Unlike the environment and machine delete commands, this saves the session itself.
            session.SaveChanges();
        }
    }
}
