/*
 * Final record of one dependency needed by one action after worker leasing. It holds the identity,
 * where the dependency is needed (the server and/or listed machines), whether to download on the
 * deployment target, and whether the action is raw scripting.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public abstract class DependencyRequiredByAction
    {
        protected DependencyRequiredByAction(ActionPackageReferenceName actionPackageReference, DependencyIdentity identifier, bool downloadOnDeploymentTarget, bool isRequiredOnServer, bool isRawScripting, IEnumerable<MachineRequiringPackage> requiredOnMachines)
        {
            ActionPackageReference = actionPackageReference;
            Identifier = identifier;
            DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
            IsRequiredOnServer = isRequiredOnServer;
            RequiredOnMachines = requiredOnMachines;
            IsRawScripting = isRawScripting;
        }

        public ActionPackageReferenceName ActionPackageReference { get; }
        /// <summary>
        /// Derived from the package reference on every read. It is not stored separately.
        /// </summary>
        public string ActionId => ActionPackageReference.ActionId;
        public DependencyIdentity Identifier { get; }
        public bool DownloadOnDeploymentTarget { get; }
        public bool IsRawScripting { get; }
        public bool IsRequiredOnServer { get; }
        /// <summary>
        /// The sequence is kept exactly as passed, with no copy made by this constructor.
        /// </summary>
        public IEnumerable<MachineRequiringPackage> RequiredOnMachines { get; }
    }
}
