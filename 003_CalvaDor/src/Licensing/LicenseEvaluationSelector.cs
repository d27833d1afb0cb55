/*
 * Chooses the evaluator for a stored license by trying each license format's parser on its text in
 * turn: trial first, then major-version based, then maintenance-period based. The first parser
 * that accepts the text decides the evaluator.
 */
using Octopus.Core.Model.Installation;

namespace CalvaDor.Licensing
{
    public class LicenseEvaluationSelector : ILicenseEvaluationSelector
    {
        public ILicenseEvaluator GetEvaluator(License license)
        {
            // A missing license or blank license text is treated as the free tier.
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseText))
                return new FreeLicenseEvaluator();

            TrialLicenseDetails trialDetail;
            if (TrialLicenseDetails.TryParse(license.LicenseText, out trialDetail))
                return new TrialLicenseEvaluator(trialDetail);

            MajorVersionBasedLicenseDetails majorVersionBasedLicenseDetails;
            if (MajorVersionBasedLicenseDetails.TryParse(license.LicenseText, out majorVersionBasedLicenseDetails))
                return new MajorVersionBasedLicenseEvaluator(majorVersionBasedLicenseDetails);

            MaintenancePeriodBasedLicenseDetails maintenancePeriodBasedLicenseDetails;
            if (MaintenancePeriodBasedLicenseDetails.TryParse(license.LicenseText, out maintenancePeriodBasedLicenseDetails))
                return new MaintenancePeriodBasedLicenseEvaluator(maintenancePeriodBasedLicenseDetails);
            
            // Text that no parser accepts also falls back to the free tier.
            return new FreeLicenseEvaluator();
        }
    }
}
