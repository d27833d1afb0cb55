/*
 * Decides whether a user may be created implicitly. It reads the license usage and the stored
 * license text in one transaction. It then evaluates compliance twice: once for current usage and
 * once with one extra user added.
 */
using Nevermore;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Installation;
using CalvaDor.Licensing;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class LicenseLimitImplicitUserCreationPolicy : IImplicitUserCreationPolicy
    {
        private readonly IRelationalStore store;
        private readonly ILicenseUsageProvider licenseUsageProvider;

        public LicenseLimitImplicitUserCreationPolicy(IRelationalStore store, ILicenseUsageProvider licenseUsageProvider)
        {
            this.store = store;
            this.licenseUsageProvider = licenseUsageProvider;
        }

        public bool CanCreateUser()
        {
            using (var transaction = store.BeginTransaction())
            {
                var licenseUsage = licenseUsageProvider.ForCompliance(transaction);
                // A missing license document gives null text, and that null is passed to
                // LicenseKey.Parse as it is.
                var license = LicenseKey.Parse(transaction.Load<License>("license")?.LicenseText);

                var status = LicenseEvaluator.Evaluate(license, licenseUsage);
                if (!status.IsCompliant)   // Could be expired license or some other failed state, not just over license limit
                    return true;

                // This simulates one more user. If usage at N users complies but N+1 would not,
                // the second evaluation fails and creation is refused.
                licenseUsage.NumberOfUsers = licenseUsage.NumberOfUsers + 1;
                status = LicenseEvaluator.Evaluate(license, licenseUsage);

                return status.IsCompliant;
            }
        }
    }
}
