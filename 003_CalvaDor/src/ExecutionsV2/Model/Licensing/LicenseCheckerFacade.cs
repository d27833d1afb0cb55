/*
 * Maps the server's license check result into the executions model through a lazy value created
 * per instance. Callers of CheckCurrentLicense await that value, whose factory calls the checker
 * and maps the result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

namespace CalvaDor.ExecutionsV2.Model.Licensing
{
    public class LicenseCheckerFacade
    {
        readonly ILicenseChecker licenseChecker;
        readonly AsyncLazy<ExecutionsLicenseCheckResult> currentLicenseCheckResult;

        public LicenseCheckerFacade(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
            // The checker field is assigned first because the factory reads it; creating the lazy
            // value does not itself run the check.
            currentLicenseCheckResult = AsyncLazy.Create<ExecutionsLicenseCheckResult>(GetCurrentLicenseCheckResult);
        }

        public async Task<ExecutionsLicenseCheckResult> CheckCurrentLicense(CancellationToken cancellationToken)
        {
            return await currentLicenseCheckResult.Value(cancellationToken);
        }

        async Task<ExecutionsLicenseCheckResult> GetCurrentLicenseCheckResult(CancellationToken cancellationToken)
        {
            // The check is synchronous; awaiting an already completed task only keeps the method
            // async so it fits the lazy value's factory signature.
            await Task.CompletedTask;
            return MapFromLicenseCheckResultToExecutionsLicenseCheckResult.Map(licenseChecker.CheckCurrentLicense());
        }
    }
}
