/*
 * Describes a package an action needs before a worker is leased. It holds the package identity and
 * whether the package might be downloaded to machines. The action reference, raw-scripting flag
 * and list of requiring machines are passed to the base. Cloning and equality are generated from
 * the attributes, and the private parameterless constructor exists for the cloner.
 */
using System.Collections.Generic;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class ExecutionsPackageRequiredByActionBeforeLeasing : ExecutionsDependencyRequiredByActionBeforeLeasing, IDeepCloneable<ExecutionsPackageRequiredByActionBeforeLeasing>, IEquatable<ExecutionsPackageRequiredByActionBeforeLeasing>
    {
        public ExecutionsPackageIdentity PackageIdentity { get; private set; }
        public bool MightDownloadToMachines { get; private set; }

        /// <summary>
        /// Required for deepclone
        /// </summary>
        private ExecutionsPackageRequiredByActionBeforeLeasing() { }

        /// <summary>
        /// The requiredOnMachines list is passed to the base as given. The no-package variant
        /// passes an empty list instead.
        /// </summary>
        public ExecutionsPackageRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference,
            ExecutionsPackageIdentity packageIdentity,
            bool mightDownloadToMachines,
            bool isRawScripting,
            List<IMachineRequiringPackage> requiredOnMachines)
            : base(actionPackageReference, isRawScripting, requiredOnMachines)
        {
            PackageIdentity = packageIdentity;
            MightDownloadToMachines = mightDownloadToMachines;
        }
    }
}
