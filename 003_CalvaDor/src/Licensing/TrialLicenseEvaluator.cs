/*
 * Applies the trial limits while the trial is current, and after expiry falls back to the
 * free-tier check, adding the expiry date to any failure message.
 */
using System;

namespace CalvaDor.Licensing
{
    public class TrialLicenseEvaluator : ILicenseEvaluator
    {
        readonly TrialLicenseDetails licenseDetails;

        public TrialLicenseEvaluator(TrialLicenseDetails licenseDetails)
        {
            if (licenseDetails == null)
                throw new ArgumentNullException("licenseDetails");

            this.licenseDetails = licenseDetails;
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            var daysRemaining = licenseDetails.ValidTo.Subtract(context.Now).TotalDays;
            // Allows two days past ValidTo: with Now 36 hours after ValidTo, daysRemaining is -1.5
            // and the trial limits still apply; at 48 hours it is -2 and the trial has lapsed.
            var stillValid = daysRemaining > -2d;

            if (stillValid)
            {
                return new LimitsLicenseEvaluator(LicenseLimitDetails.Trial).Evaluate(context);
            }
            
            // Fall back to the free license evaluator 
            var fallbackEvaluator = new FreeLicenseEvaluator();
            var fallbackResult = fallbackEvaluator.Evaluate(context);
            if (fallbackResult.IsCompliant == false)
            {
                return ComplianceCheckResult.NonCompliant(string.Format("Your trial Octopus license expired on {0}. {1}", licenseDetails.ValidTo.LocalDateTime.ToLongDateString(), fallbackResult.Message));
            }

            // An expired trial whose usage stays within the free limits still passes.
            return ComplianceCheckResult.Compliant();
        }
    }
}
