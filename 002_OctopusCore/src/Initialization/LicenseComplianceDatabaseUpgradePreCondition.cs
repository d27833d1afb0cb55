using System;
using Octopus.Configuration;
using Octopus.Core.Features.Licensing;
using Octopus.Diagnostics;

namespace Octopus.Core.Initialization
{
    /// <summary>
    /// Blocks a schema upgrade that would leave the server out of licence compliance. Any exception
    /// counts as failure.
    /// </summary>
    public class LicenseComplianceDatabaseUpgradePreCondition : IDatabaseUpgradePreCondition
    {
        internal static readonly string SkipMessage = "Skipping the license compliance check as requested.";

        /// <summary>
        /// This flag bypasses the license check. It is primarily used during integration testing
        /// when we want to avoid the license check to database upgrader. This flag will be changed
        /// by either an explicit command line argument or setting the database upgrader gets spun up with
        /// ideally via <see cref="InitializeCalvaDorCommand" />, but that class isn't accessible from here.
        /// </summary>
        public static bool SkipLicenseCheck;

        readonly ILicenseChecker licenseChecker;

        public LicenseComplianceDatabaseUpgradePreCondition(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
        }

        public bool TryEnsurePreConditionIsSatisfied(bool isUpgradeRequired, out string? message)
        {
            try
            {
                if (SkipLicenseCheck)
                {
                    message = SkipMessage;
                    return true;
                }

                // We are targeting rolling upgrades. So we would like to upgrade as many server nodes as we can
                // as long as it's doing the correct things and we won't get Service errors because of license
                // limitations, even though the mixture of old +upgraded server nodes might not be compliant.
                // the upgraded server nodes should refuse to bootstrap if the license is not compliant, and
                // this pre condition should be able to let the upgrader continue with the migration.

                if (!isUpgradeRequired)
                {
                    // When no upgrade is needed, the check returns success before the licence is
                    // ever consulted.
                    message = "Skipping the license compliance check since the database already has the expected schema. No changes are required.";
                    return true;
                }

                if (!licenseChecker.IsReadyForLicensing())
                {
                    message = "The CalvaDor is still being configured, there is no need to check for license compliance.";
                    return true;
                }

                // If we are using a Cloud License, there is no need to check for license compliance. There are no instance limits there.
                if (licenseChecker.IsCurrentOctopusCloudLicense())
                {
                    message = "This is an Octopus Cloud license, there is no need to check for license compliance.";
                    return true;
                }

                var result = licenseChecker.CheckCurrentLicense();
                if (result.IsCompliant)
                {
                    message = "Your CalvaDor will be compliant with your license after upgrading.";
                    return true;
                }

                var errors = string.Join(" ", result.GetMessages(LicenseMessageDisposition.Error));

                // Adds extra guidance only when the effective key is the self-hosted
                // initialisation licence. Otherwise it adds an empty string.
                var selfHostedLicenseMisconfigurationMessage = result.EffectiveLicenseKey.IsSelfHostedInitialisationLicense() ? " This instance has no license configured. Please configure a valid license to proceed with the upgrade. https://issues.example/issues/9828" : string.Empty;

                message = "Your CalvaDor would not be compliant with your license if we allowed the upgrade to continue. Here is the summary of the license check: " +
                          errors +
                          selfHostedLicenseMisconfigurationMessage;
                return false;
            }
            catch (Exception ex)
            {
                message =
                    "While testing that your CalvaDor would still be compliant with your license after upgrading, we encountered an error and cannot continue safely. Here is a summary of the error: " +
                    ex.PrettyPrint(true);
            }

            // Reached only from the catch block; every path in the try block returns first.
            return false;
        }
    }
}
