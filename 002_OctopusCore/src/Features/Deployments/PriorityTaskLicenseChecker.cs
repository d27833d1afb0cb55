/*
 * Rejects deployments and lifecycles that request priority tasks when the license lacks the
 * priority task feature. Both Check overloads first ask CanUseTaskPriority and return early when
 * the feature is licensed. Otherwise they throw a DomainException.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments
{
    public class PriorityTaskLicenseChecker : IPriorityTaskLicenseChecker
    {
        readonly ILicenseChecker licenseChecker;

        public PriorityTaskLicenseChecker(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
        }

        public void Check(DeploymentResource deployment)
        {
            if (CanUseTaskPriority())
                return;

            // Only a priority value equal to "On", in any letter case, counts as a request; a null
            // priority or any other value passes without error.
            if (deployment.Priority != null && deployment.Priority.Value.Equals(
                    "On",
                    StringComparison.InvariantCultureIgnoreCase))
                throw new DomainException("Priority task feature is not available");
        }

        public void Check(Lifecycle lifecycle)
        {
            if (CanUseTaskPriority())
                return;

            // One priority phase anywhere in the lifecycle is enough to reject it; a lifecycle
            // with no phases passes.
            if (lifecycle.Phases.Any(p => p.IsPriorityPhase))
                throw new DomainException("Priority task feature is not available");
        }

        public bool CanUseTaskPriority()
        {
            return licenseChecker.CanUseFeature<PriorityTaskLicenseFeature>();
        }
    }
}
