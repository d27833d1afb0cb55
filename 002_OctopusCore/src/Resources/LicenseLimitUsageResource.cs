using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Resources;

/// <summary>
/// Adds only a usage description to the inherited limit status.
/// </summary>
public class LicenseLimitUsageResource : LicenseLimitStatusResource
{
    /// <summary>
    /// Limit Description e.g. Current process slots usage.
    /// </summary>
    public string? LimitUsageDescription { get; set; }
}
