/*
 * Immutable record of the package one deployment step must acquire: package, version, feed,
 * whether it is downloaded on the Tentacle, and the roles it targets. The constructor takes every
 * value once, and read-only properties expose them.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class ActionPackageAcquisition
    {
        private readonly string stepId;
        private readonly string packageId;
        private readonly string packageVersion;
        private readonly string feedId;
        private readonly bool downloadOnTentacle;
        private readonly IEnumerable<string> targetRoles;

        public ActionPackageAcquisition(string stepId, string packageId, string packageVersion, string feedId, bool downloadOnTentacle, IEnumerable<string> targetRoles)
        {
            this.stepId = stepId;
            this.packageId = packageId;
            this.packageVersion = packageVersion;
            this.feedId = feedId;
            this.downloadOnTentacle = downloadOnTentacle;
            // ToArray takes a copy of the roles, so later changes to the caller's sequence do not
            // reach this object and a lazy query runs only once; a null sequence throws here.
            this.targetRoles = targetRoles.ToArray();
        }

        public string StepId { get { return stepId; } }

        public string PackageId { get { return packageId; } }

        public string PackageVersion { get { return packageVersion; } }

        public string FeedId { get { return feedId; } }

        public bool DownloadOnTentacle { get { return downloadOnTentacle; } }

		public IEnumerable<string> TargetRoles { get { return targetRoles; } }
    }
}
