using System.Collections.Generic;

namespace Octopus.Core.Features.Environments.MessageContracts;

/// <summary>
/// The summary of one environment in the V2 shape, which carries the environment's V2 resource;
/// its counts cover only the targets in that environment.
/// </summary>
public class EnvironmentSummaryV2Resource
{
    public BaseEnvironmentV2Resource Environment { get; set; } = default!;
    public int TotalMachines { get; set; }
    public int TotalDisabledMachines { get; set; }
    public Dictionary<string, int> MachineHealthStatusSummaries { get; set; } = new();
    public Dictionary<string, int> MachineEndpointSummaries { get; set; } = new();
    public Dictionary<string, int> DeploymentTargetSummaries { get; set; } = new();
    public Dictionary<string, int> MachineTenantSummaries { get; set; } = new();
    public Dictionary<string, int> MachineTenantTagSummaries { get; set; } = new();
    public bool TentacleUpgradesRequired { get; set; }
    public string[] MachineIdsForCalamariUpgrade { get; set; } = [];
    public string[] MachineIdsForTentacleUpgrade { get; set; } = [];
}
