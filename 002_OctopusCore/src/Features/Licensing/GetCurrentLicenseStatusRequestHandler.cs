/*
 * Builds a status view of the current license for a mediator request. It runs the license checker
 * once, then flattens the check result and its effective key into a single resource with sorted
 * messages, sorted limit statuses and a self link. The expiry day count is measured from the
 * injected clock's current UTC date, and the trial, PTM and initialisation flags are read from the
 * effective key.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.Licensing.MessageContracts;
using Octopus.Core.Model.Installation;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Licensing;

public class GetCurrentLicenseStatusRequestHandler : IHandleRequest<GetCurrentLicenseStatusRequest, GetCurrentLicenseStatusResponse>
{
    readonly ILicenseChecker licenseChecker;
    readonly IClock clock;

    public GetCurrentLicenseStatusRequestHandler(ILicenseChecker licenseChecker, IClock clock)
    {
        this.licenseChecker = licenseChecker;
        this.clock = clock;
    }

    /// <summary>
    /// The license is checked once per request and only that one result is mapped, so every field
    /// in the response describes the same check.
    /// </summary>
    public async Task<GetCurrentLicenseStatusResponse> Handle(GetCurrentLicenseStatusRequest request, CancellationToken cancellationToken)
    {
        // No real asynchronous work happens here; awaiting a completed task only satisfies the
        // async signature while the check runs synchronously.
        await Task.CompletedTask;

        var response = ToLicenseStatusResource(licenseChecker.CheckCurrentLicense(), clock);
        return new GetCurrentLicenseStatusResponse(response);
    }

    /// <summary>
    /// Static, and it reads nothing but its two arguments, so the resource depends only on the
    /// check result and the clock.
    /// </summary>
    static LicenseStatusResource ToLicenseStatusResource(LicenseCheckResult licenseCheckResult, IClock clock)
    {
        // Counts from today's date in UTC to the effective end date; for example, an end date ten
        // days after today's UTC date gives 10.
        var daysToEffectiveExpiryDate = clock.NowUtcLocalDate().DaysUntil(licenseCheckResult.EffectiveLicenseKey.EffectiveEndDate);
        var isPtm = licenseCheckResult.EffectiveLicenseKey.IsPtm();
        var isTrial = licenseCheckResult.EffectiveLicenseKey.IsTrial();
        var isInitialisationLicense = licenseCheckResult.EffectiveLicenseKey.IsSelfHostedInitialisationLicense();

        // Messages are sorted by descending disposition and then alphabetically by text. Limits
        // are sorted by descending disposition and then by display name. As a result, the highest
        // disposition value comes first and the order stays the same for the same result. Only
        // TargetsLicenseLimit limits carry target types; every other limit gets an empty list.
        // Each limit's status is computed from its current usage at the moment of mapping.
        var resource = new LicenseStatusResource
        {
            Id = License.CurrentId,
            SerialNumber = licenseCheckResult.SerialNumber,
            IsCompliant = licenseCheckResult.IsCompliant,
            HostingEnvironment = licenseCheckResult.EffectiveLicenseKey.Hosting.ToString(),
            ComplianceSummary = licenseCheckResult.GetComplianceSummaryMessage(false),
            EffectiveStartDate = licenseCheckResult.EffectiveLicenseKey.EffectiveStartDate,
            EffectiveExpiryDate = licenseCheckResult.EffectiveLicenseKey.EffectiveEndDate,
            DaysToEffectiveExpiryDate = daysToEffectiveExpiryDate,
            EffectiveNodeTaskLimit = licenseCheckResult.GetEffectiveNodeTaskLimit(),
            EffectiveClusterTaskLimit = licenseCheckResult.GetEffectiveClusterTaskLimit(),
            IsNodeTaskLimitControlledByLicense = licenseCheckResult.IsNodeTaskLimitControlledByLicense(),
            IsClusterTaskLimitControlledByLicense = licenseCheckResult.IsClusterTaskLimitControlledByLicense(),
            Messages = licenseCheckResult
                       .Messages
                       .OrderByDescending(m => m.Disposition)
                       .ThenBy(m => m.Message)
                       .Select(m => new LicenseMessageResource { Disposition = m.Disposition, Message = m.Message, MessagePolicy = m.MessagePolicy })
                       .ToArray(),
            Limits = licenseCheckResult
                     .Limits
                     .OrderByDescending(l => l.Disposition)
                     .ThenBy(l => l.Limit.DisplayName)
                     .Select(l => new LicenseLimitStatusResource
                     {
                         Name = l.Limit.DisplayName,
                         EffectiveLimit = l.Limit.EffectiveLimit,
                         LicensedLimit = l.Limit.LicensedLimit,
                         EffectiveLimitDescription = l.Limit.EffectiveLimitDescription,
                         LicenseLimitDescription = l.Limit.LicenseLimitDescription,
                         IsUnlimited = l.Limit.IsUnlimited,
                         CurrentUsage = l.CurrentUsage,
                         Message = l.Message,
                         Disposition = l.Disposition,
                         LimitStatus = l.Limit.GetLimitStatus(l.CurrentUsage),
                         TargetTypes = l.Limit is TargetsLicenseLimit target ? target.TargetTypes : [],
                     })
                     .ToArray(),
            PermissionsMode = licenseCheckResult.EffectiveLicenseKey.Permissions,
            DoesExpiryBlockKeyActivities = licenseCheckResult.EffectiveLicenseKey.DoesExpiryBlockKeyActivities(),
            IsPtm = isPtm,
            IsTrial = isTrial,
            IsInitialisationLicense = isInitialisationLicense
        };

        // The self link points at the current-status route and is resolved with no route values.
        resource.Links.Add("Self", UrlTemplate.Resolve(Route.Api.ForSystem().Licenses.CurrentStatus, new { }, false));

        return resource;
    }
}
