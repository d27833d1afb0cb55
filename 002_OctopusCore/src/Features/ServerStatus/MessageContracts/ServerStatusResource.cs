using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

/// <summary>
/// The general server status: maintenance mode, upgrade availability and when the licence's
/// maintenance expires, with links to the other server status routes.
/// </summary>
public class ServerStatusResource : Resource
{
    public bool IsInMaintenanceMode { get; set; }
    public bool IsDatabaseEncrypted { get; set; }
    public bool IsUpgradeAvailable { get; set; }
    public bool IsMajorMinorUpgrade { get; set; }
    public string? MaximumAvailableVersion { get; set; }
    public string? MaximumAvailableVersionCoveredByLicense { get; set; }
    public string MaintenanceExpires { get; set; } = string.Empty;
}
