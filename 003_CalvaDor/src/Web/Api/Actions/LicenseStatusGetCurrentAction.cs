/*
 * Reports the current license status: its kind, compliance, hosting, expiry, messages and limit
 * usage. All of it is built from one CheckCurrentLicense call plus the clock. Every field reads
 * from the effective license key of that single result, so the expiry figures and the kind always
 * describe the same key.
 */
using System.Linq;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.Licensees;
using Octopus.Core.Model.Installation;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using CalvaDor.Web.Routes.Api;
using Octopus.Core.RelationalStorage;
using Octopus.Time;

namespace CalvaDor.Web.Api.Actions
{
    public class LicenseStatusGetCurrentAction : CustomActionResponder<LicenseStatusGetCurrentAction>
    {
        static readonly OctopusJsonRegistration<LicenseStatusResource> resultRegistration = RegisterReturnedResponse<LicenseStatusResource>(HttpStatusCode.OK);

        readonly IClock clock;
        readonly ILicenseChecker licenseChecker;
        readonly LicenseRoutes licenseRoutes;
        readonly IOctopusQueryExecutor queryExecutor;

        protected override Permission ActionLevelPermission => Permission.None;

        public LicenseStatusGetCurrentAction(IClock clock, ILicenseChecker licenseChecker, LicenseRoutes licenseRoutes, IOctopusQueryExecutor queryExecutor)
        {
            this.clock = clock;
            this.licenseChecker = licenseChecker;
            this.licenseRoutes = licenseRoutes;
            this.queryExecutor = queryExecutor;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            var licenseResult = licenseChecker.CheckCurrentLicense();

            // Days are counted from today's UTC date to the effective end date. For example, an
            // end date ten days after today gives 10.
            var daysToEffectiveExpiry = clock.NowUtcLocalDate().DaysUntil(licenseResult.EffectiveLicenseKey.EffectiveEndDate);

            var resource = new LicenseStatusResource
            {
                Id = License.CurrentId,
                LicenseKind = CalculateLicenseKind(licenseResult),
                IsCompliant = licenseResult.IsCompliant,
                HostingEnvironment = licenseResult.EffectiveLicenseKey.Hosting.ToString(),
                ComplianceSummary = licenseResult.GetComplianceSummaryMessage(redactLicensees: false),
                EffectiveExpiryDate = licenseResult.EffectiveLicenseKey.EffectiveEndDate,
                DaysToEffectiveExpiryDate = daysToEffectiveExpiry,
                Messages = licenseResult.Messages
                    .OrderByDescending(m => m.Disposition)
                    .ThenBy(m => m.Message)
                    .Select(m => new LicenseMessageResource { Disposition = m.Disposition, Message = m.Message })
                    .ToArray(),
                Limits = licenseResult.Limits
                    .OrderByDescending(l => l.Disposition)
                    .ThenBy(l => l.Limit.DisplayName)
                    .Select(l => new LicenseLimitStatusResource { Name = l.Limit.DisplayName, EffectiveLimit = l.Limit.EffectiveLimit, EffectiveLimitDescription = l.Limit.EffectiveLimitDescription, IsUnlimited = l.Limit.IsUnlimited, CurrentUsage = l.CurrentUsage, Message = l.Message, Disposition = l.Disposition })
                    .ToArray()
            };
            resource.Links.Add("Self", UrlTemplate.Resolve(licenseRoutes.CurrentStatus, new { }));
            return resultRegistration.ReturnOctopusJson(this, resource);
        }

        /// <summary>
        /// The checks run in order and the first match wins: an empty key is Invalid, then a
        /// self-hosted trial is Trial, then the self-hosted community edition is Community, and any
        /// other key is Valid. So an empty key reports Invalid even if it would also match a later
        /// test.
        /// </summary>
        LicenseKind CalculateLicenseKind(LicenseCheckResult licenseCheckResult)
        {
           
            if (licenseCheckResult.EffectiveLicenseKey.IsEmpty())
                return LicenseKind.Invalid;

            if (licenseCheckResult.EffectiveLicenseKey.IsSelfHostedTrial())
                return LicenseKind.Trial;

            if (licenseCheckResult.EffectiveLicenseKey.IsSelfHostedCommunityEdition())
                return LicenseKind.Community;

            return LicenseKind.Valid;
        }
    }
}
