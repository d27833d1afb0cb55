/*
 * Creates or updates a package step on the project found by the posted slug, after an edit
 * permission check. The package, feed and destination machines are overwritten from the form, each
 * machine id being resolved to the environment that holds it. The session is saved once, at the
 * end.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Models.Steps
{
    public class SavePackageStepCommand
    {
        private readonly Raven.Client.IDocumentSession session;

        public SavePackageStepCommand(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditPackageStepPostModel model)
        {
            var envs = session.Query<DeploymentEnvironment>().ToList();
            // Single throws unless exactly one project has this slug.
            var project = session.Query<Project>().Single(p => p.Slug == model.Slug);
            OctopusPrincipal.Current.VerifyAuthorizedFor<ProjectEditPermission>(project.Id);

            // An unmatched or blank Id adds a new step. A match that is not a PackageStep makes
            // the cast throw.
            var packageStep = (PackageStep) project.Steps.FirstOrDefault(s => s.Id == model.Id);
            if (packageStep == null)
            {
                packageStep = new PackageStep(model.NuGetPackageId, model.FeedId);
                project.Steps.Add(packageStep);
            }

            packageStep.NuGetPackageId = model.NuGetPackageId;
            packageStep.FeedId = model.FeedId;
            packageStep.DestinationMachines.Clear();

            foreach (var id in model.DestinationMachineIds)
            {
                // First throws when no environment holds the id, which happens before SaveChanges,
                // so nothing is saved.
                var env = envs.First(e => e.Machines.Any(m => m.Id == id));
                var machine = env.Machines.First(m => m.Id == id);
                packageStep.DestinationMachines.Add(new MachineReference(env.Id, machine.Id));
            }
            session.SaveChanges();
        }
    }
}
