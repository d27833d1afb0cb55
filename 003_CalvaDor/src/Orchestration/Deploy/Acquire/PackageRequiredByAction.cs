/*
 * Describes one deployment action's need for one package: the identifier, whether the CalvaDor
 * needs it, which remote machines need it, and the flags that decide how it reaches them. The
 * planner groups these by identifier and target to build acquisition tasks.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class PackageRequiredByAction
    {
        public PackageRequiredByAction(
            string actionId, 
            PackageIdentifier packageIdentifier, 
            bool downloadOnDeploymentTarget,
            IEnumerable<string> targetRoles,
            bool isRequiredOnServer,
            bool isRawScripting,
            IEnumerable<Machine> requiredOnDeploymentTargets)
        {
            ActionId = actionId;
            Identifier = packageIdentifier;
            DownloadOnDeploymentTarget = downloadOnDeploymentTarget;
            // Roles are copied into an array, while the machine sequence is kept as given and may
            // be enumerated again by each consumer.
            TargetRoles = targetRoles.ToArray();
            IsRequiredOnServer = isRequiredOnServer;
            RequiredOnDeploymentTargets = requiredOnDeploymentTargets;
            IsRawScripting = isRawScripting;

        }


        /// <summary>
        /// The planner collects these ids so each acquired package can be mapped back to its
        /// actions.
        /// </summary>
        public string ActionId { get; private set; }

        public PackageIdentifier Identifier { get; }

        public bool DownloadOnDeploymentTarget { get; }

        public IEnumerable<string> TargetRoles { get; }

        public bool IsRawScripting { get; }

        public bool IsRequiredOnServer { get; }

        public IEnumerable<Machine> RequiredOnDeploymentTargets { get; }
    }
}
