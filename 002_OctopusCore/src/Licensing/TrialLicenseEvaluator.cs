/*
 * Treats a trial license as fully compliant until two days after it expires. After that it falls
 * back to the free-edition one-project rule, with a message that gives the expiry date in local
 * time.
 */
using System;

namespace Octopus.Core.Licensing
{
    public class TrialLicenseEvaluator : ILicenseEvaluator
    {
        private readonly DateTimeOffset expires;

        public TrialLicenseEvaluator(DateTimeOffset expires)
        {
            this.expires = expires;
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            // Give a couple of days grace
            if (expires.Subtract(context.Now).TotalDays > -2)
            {
                return ComplianceCheckResult.Compliant();
            }

            var freeEvaluator = new FreeLicenseEvaluator();
            // Reuses FreeLicenseEvaluator only for its verdict; its message is replaced by the
            // trial-specific text.
            if (!freeEvaluator.Evaluate(context).IsCompliant)
            {
                return ComplianceCheckResult.NonCompliant(string.Format("Your trial Octopus license expired on {0}. Octopus will revert to using the free community edition license, which only allows 1 active project. You currently have {1} active projects.", expires.LocalDateTime.ToShortDateString(), context.NumberOfProjets));
            }

            return ComplianceCheckResult.Compliant();
        }
    }
}
