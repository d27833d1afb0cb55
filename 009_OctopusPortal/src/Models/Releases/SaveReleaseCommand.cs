/*
 * Creates or updates a release from the edit form once the user holds release-create permission on
 * the project. A new release is built by ReleaseBuilder from the project, the posted version and
 * the package versions. An existing one is loaded and edited in place. Nothing is written until
 * the final SaveChanges.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Application.Authentication;
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Models.Releases
{
    public class SaveReleaseCommand
    {
        private readonly Raven.Client.IDocumentSession session;

        public SaveReleaseCommand(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public void Execute(EditReleasePostModel model, Project project)
        {
            OctopusPrincipal.Current.VerifyAuthorizedFor<ReleaseCreatePermission>(project.Id);

            var builder = new ReleaseBuilder(project, model.Version, model.PackageVersions.Select(p => new PackageStepVersion(p.Key, p.Value)).ToArray());
            
            if (!model.IsExisting)
            {
                var release = builder.Build();
                release.ReleaseNotes = model.ReleaseNotes;
                session.Store(release);
            }
            else
            {
                var release = session.Load<Release>(model.Id);
                // The check is repeated against the project stored on the loaded release, which
                // may differ from the project passed in.
                OctopusPrincipal.Current.VerifyAuthorizedFor<ReleaseCreatePermission>(release.ProjectId);
                release.ReleaseNotes = model.ReleaseNotes;
                release.Version = model.Version;

                // Package versions change only while the release has never been deployed. Steps
                // absent from PackageVersions keep their current version.
                if (!release.HasBeenDeployed)
                {
                    foreach (var step in release.Steps.OfType<PackageStep>())
                    {
                        if (model.PackageVersions.ContainsKey(step.Id))
                            step.NuGetPackageVersion = model.PackageVersions[step.Id];
                    }
                }
            }

            session.SaveChanges();
        }
    }
}
