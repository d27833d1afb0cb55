// Missing project class (Octopus.Core.Resources): written from its callers in GetCurrentLicenseStatusRequestHandler, GetCurrentLicenseStatusResponse and the server's licence-status action.
using CalvaDor.MessageContracts;
using NodaTime;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Resources;

/// <summary>
/// The current licence's status: compliance, effective dates, task limits, messages and the
/// status of each limit.
/// </summary>
[MessageContract]
public class LicenseStatusResource : Resource
{
    public string? SerialNumber { get; set; }
    public LicenseKind LicenseKind { get; set; }
    public bool IsCompliant { get; set; }
    public string? HostingEnvironment { get; set; }
    public string? ComplianceSummary { get; set; }
    public LocalDate EffectiveStartDate { get; set; }
    public LocalDate EffectiveExpiryDate { get; set; }
    public int DaysToEffectiveExpiryDate { get; set; }
    public int EffectiveNodeTaskLimit { get; set; }
    public int EffectiveClusterTaskLimit { get; set; }
    public bool IsNodeTaskLimitControlledByLicense { get; set; }
    public bool IsClusterTaskLimitControlledByLicense { get; set; }
    public LicenseMessageResource[] Messages { get; set; } = Array.Empty<LicenseMessageResource>();
    public LicenseLimitStatusResource[] Limits { get; set; } = Array.Empty<LicenseLimitStatusResource>();
    public LicenseKey.PermissionsMode PermissionsMode { get; set; }
    public bool DoesExpiryBlockKeyActivities { get; set; }
    public bool IsPtm { get; set; }
    public bool IsTrial { get; set; }
    public bool IsInitialisationLicense { get; set; }
}
