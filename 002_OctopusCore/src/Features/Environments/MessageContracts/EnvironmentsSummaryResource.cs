using System.Collections.Generic;

namespace Octopus.Core.Features.Environments.MessageContracts;

/// <summary>
/// The overall summary of the deployment targets across environments. Its dictionaries are keyed
/// by health status, endpoint type, target type, tenant id and tag, each mapping to a target count.
/// </summary>
public class EnvironmentsSummaryResource
{
    public int TotalMachines { get; set; }
    public int TotalDisabledMachines { get; set; }
    public Dictionary<string, int> MachineHealthStatusSummaries { get; set; } = new();
    public Dictionary<string, int> MachineEndpointSummaries { get; set; } = new();
    public Dictionary<string, int> DeploymentTargetSummaries { get; set; } = new();
    public Dictionary<string, int> MachineTenantSummaries { get; set; } = new();
    public Dictionary<string, int> MachineTenantTagSummaries { get; set; } = new();
    public List<EnvironmentSummaryResource> EnvironmentSummaries { get; set; } = new();
    public bool TentacleUpgradesRequired { get; set; }
    public string[] MachineIdsForCalamariUpgrade { get; set; } = [];
    public string[] MachineIdsForTentacleUpgrade { get; set; } = [];
}
