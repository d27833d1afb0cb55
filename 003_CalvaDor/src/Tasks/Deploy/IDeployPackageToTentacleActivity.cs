/*
 * Declares the settable inputs for a named activity: a stored package, a target machine, a package
 * step and a deployment context.
 */
using Octopus.Core.Model;
using Octopus.Shared.Activities;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    public interface IDeployPackageToTentacleActivity : IActivity
    {
        string Name { get; set; }

        StoredPackage Package { get; set; }
        Machine Machine { get; set; }
        PackageStep Step { get; set; }
        IDeploymentContext Context { get; set; }
    }
}
