/*
 * An immutable record of the version chosen for one package of a step's action, named by action
 * and package reference, and copyable through DeepClone.
 */
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public class PackageStepVersion : IPackageStepVersion, IDeepCloneable<PackageStepVersion>
    {
        /// <summary>
        /// For the primary package, whose reference has no name.
        /// </summary>
        public PackageStepVersion(string actionName, string version) 
            : this(actionName, null, version)
        {
        }

        [JsonConstructor]
        public PackageStepVersion(string actionName, string packageReferenceName, string version)
        {
            ActionName = actionName;
            // A null name becomes empty, the form NameMatches treats as the primary package.
            PackageReferenceName = packageReferenceName ?? string.Empty;
            Version = version;
        }
        
        public string ActionName { get; }

        public string PackageReferenceName { get; }
        public string Version { get; }
        
        public PackageStepVersion DeepClone()
        {
            return new PackageStepVersion(ActionName, PackageReferenceName, Version);
        }
    }
}
