/*
 * Checks the installation against its stored license by counting enabled projects, reading the
 * current UTC time and loading the license document at a fixed id. It then hands the time and
 * count to whichever evaluator the selector picks for that license.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Shared.Time;
using Raven.Client;

namespace Octopus.Core.Licensing
{
    public class LicenseComplianceChecker : ILicenseComplianceChecker
    {
        readonly IDocumentSession session;
        readonly IClock clock;
        readonly ILicenseEvaluationSelector licenseEvaluationSelector;

        public LicenseComplianceChecker(IDocumentSession session, IClock clock, ILicenseEvaluationSelector licenseEvaluationSelector)
        {
            this.session = session;
            this.clock = clock;
            this.licenseEvaluationSelector = licenseEvaluationSelector;
        }

        public ComplianceCheckResult CheckCompliance()
        {
            // Only projects whose IsDisabled is false count toward limits.
            var projects = session.Query<Project>().Count(p => !p.IsDisabled);
            var now = clock.GetUtcTime();
            // RavenDB's Load returns null when no such document exists, and the selector treats a
            // null license as the free edition.
            var license = session.Load<License>("license/current");
            var evaluator = licenseEvaluationSelector.GetEvaluator(license);
            return evaluator.Evaluate(new LicenseEvaluationContext {Now = now, NumberOfProjets = projects});
        }
    }
}
