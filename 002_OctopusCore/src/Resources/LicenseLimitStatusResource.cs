// Missing project class (Octopus.Core.Resources): written from its callers in GetCurrentLicenseStatusRequestHandler, LicenseCheckResultExtensionMethods and LicenseLimitUsageResource.
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;

namespace Octopus.Core.Resources;

/// <summary>
/// The status of one licence limit: its limits, the current usage against them and the message
/// with its disposition.
/// </summary>
public class LicenseLimitStatusResource
{
    public string? Name { get; set; }
    public int EffectiveLimit { get; set; }
    public int LicensedLimit { get; set; }
    public string? EffectiveLimitDescription { get; set; }
    public string? LicenseLimitDescription { get; set; }
    public bool IsUnlimited { get; set; }
    public int CurrentUsage { get; set; }
    public string? Message { get; set; }
    public LicenseMessageDisposition Disposition { get; set; }
    public LimitStatus LimitStatus { get; set; }
    public string[] TargetTypes { get; set; } = Array.Empty<string>();
}
