/*
 * Declares a named activity that carries a package step, a deployment context and a StoredPackage,
 * all as settable properties.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    public interface IDownloadPackageActivity : IActivity
    {
        string Name { get; set; }
        PackageStep Step { get; set; }
        IDeploymentContext Context { get; set; }

        StoredPackage StoredPackage { get; set; }
    }
}
