/*
 * Copies the package versions chosen in a runbook snapshot onto the matching packages of a runbook
 * process, changing the process in place.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Runbooks.Migration;

public static class PublishedGitRunbookPackageVersions
{
    public static void FillDefaultVersions(RunbookSnapshot snapshot, RunbookProcess process)
    {
        foreach (var action in process.AllActions)
        {
            foreach (var package in action.Packages)
            {
                // Matches on both package reference name and action name and takes the first hit;
                // a package with no match keeps its current version.
                var packageVersion =
                    snapshot.SelectedPackages.FirstOrDefault(p =>
                        p.PackageReferenceName == package.Name && p.ActionName == action.Name);
                if (packageVersion != null)
                {
                    package.Version = packageVersion.Version;
                }
            }
        }
    }
}
