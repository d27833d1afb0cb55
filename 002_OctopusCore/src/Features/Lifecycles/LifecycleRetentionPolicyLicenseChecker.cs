/*
 * Checks that the current license allows every release retention policy on a lifecycle, both the
 * lifecycle-level policy and each phase's. Check runs all the validations, returns when every
 * result is valid, and otherwise throws a DomainException carrying the reason from the first
 * failing result.
 */
using System.Linq;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Lifecycles
{
    public class LifecycleRetentionPolicyLicenseChecker
    {
        readonly ILicenseChecker licenseChecker;

        public LifecycleRetentionPolicyLicenseChecker(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
        }

        public void Check(Lifecycle model)
        {
            // ToArray evaluates each policy once, so All and First reuse the same results. With no
            // policies the array is empty and All returns true.
            var results = ValidateLifecycleRetentionPolicies(model).ToArray();
            if (results.All(r => r.IsValid))
                return;

            throw new DomainException(results.First(r => !r.IsValid).Reason);
        }

        /// <summary>
        /// The lifecycle's own policy comes first and the phases follow in order, so its failure is
        /// the one reported. Null policies are dropped.
        /// </summary>
        private System.Collections.Generic.IEnumerable<LicenseValidationResult> ValidateLifecycleRetentionPolicies(Lifecycle model) =>
            new[] {model.ReleaseRetentionPolicy}.Concat(model.Phases.Select(p => p.ReleaseRetentionPolicy))
                .WhereNotNull()
                .Select(r => licenseChecker.CanSafelySetReleaseRetentionPolicy(r));
    }
}
