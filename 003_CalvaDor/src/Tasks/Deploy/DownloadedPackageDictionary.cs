using System.Collections.Generic;
using Octopus.Core.Model;
using Octopus.Core.Packages;

namespace CalvaDor.Tasks.Deploy
{
    /// <summary>
    /// Stores packages that have been downloaded or provided by the caller, which
    /// can be used for deployments.
    /// </summary>
    public class DownloadedPackageDictionary
    {
        /// <summary>
        /// Keyed by step instance, so lookup depends on IPackageStep equality.
        /// </summary>
        readonly Dictionary<IPackageStep, StoredPackage> packages = new Dictionary<IPackageStep, StoredPackage>();

        public void Add(IPackageStep step, StoredPackage package)
        {
            // Dictionary.Add throws on a duplicate step, so each step can hold only one package.
            packages.Add(step, package);
        }

        public StoredPackage FindFor(IPackageStep step)
        {
            StoredPackage package;
            // Returns null when no package was stored for the step.
            packages.TryGetValue(step, out package);
            return package;
        }
    }
}
