/*
 * Gathers the V2 environments summary into one message: the overall target counts and key-to-count
 * maps, one EnvironmentSummaryV2Resource per environment, and the upgrade fields. The public
 * constructor takes every value in one call, while the protected one leaves each collection at its
 * empty default.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Environments.MessageContracts;

/// <summary>
/// The V2 summary: overall target counts by health status, endpoint, tenant, tag and target type,
/// and one summary per environment.
/// </summary>
[MessageContract]
public class GetEnvironmentsSummaryResponseV2
{
    protected GetEnvironmentsSummaryResponseV2()
    {
    }

    /// <summary>
    /// The parameters are not in property order: deploymentTargetSummaries comes last, after the
    /// upgrade id array, so a call by position must follow this list.
    /// </summary>
    public GetEnvironmentsSummaryResponseV2(
        int totalMachines,
        int totalDisabledMachines,
        Dictionary<string, int> machineHealthStatusSummaries,
        Dictionary<string, int> machineEndpointSummaries,
        Dictionary<string, int> machineTenantSummaries,
        Dictionary<string, int> machineTenantTagSummaries,
        List<EnvironmentSummaryV2Resource> environmentSummaries,
        bool tentacleUpgradesRequired,
        string[] machineIdsForCalamariUpgrade,
        Dictionary<string, int> deploymentTargetSummaries)
    {
        // Each argument is stored as is, with no copy and no null check, so a null passed here
        // replaces the empty default.
        TotalMachines = totalMachines;
        TotalDisabledMachines = totalDisabledMachines;
        MachineHealthStatusSummaries = machineHealthStatusSummaries;
        MachineEndpointSummaries = machineEndpointSummaries;
        MachineTenantSummaries = machineTenantSummaries;
        MachineTenantTagSummaries = machineTenantTagSummaries;
        EnvironmentSummaries = environmentSummaries;
        TentacleUpgradesRequired = tentacleUpgradesRequired;
        MachineIdsForCalamariUpgrade = machineIdsForCalamariUpgrade;
        DeploymentTargetSummaries = deploymentTargetSummaries;
    }

    /// <summary>
    /// On int and bool, Required only marks the member in the contract; as value types they always
    /// hold a value, which is 0 or false by default.
    /// </summary>
    [Required] public int TotalMachines { get; set; }
    [Required] public int TotalDisabledMachines { get; set; }
    [Required] public Dictionary<string, int> MachineHealthStatusSummaries { get; set; } = new();
    [Required] public Dictionary<string, int> MachineEndpointSummaries { get; set; } = new();
    [Required] public Dictionary<string, int> MachineTenantSummaries { get; set; } = new();
    [Required] public Dictionary<string, int> MachineTenantTagSummaries { get; set; } = new();
    [Required] public List<EnvironmentSummaryV2Resource> EnvironmentSummaries { get; set; } = new();
    [Required] public bool TentacleUpgradesRequired { get; set; }
    [Required] public string[] MachineIdsForCalamariUpgrade { get; set; } = [];
    [Required] public Dictionary<string, int> DeploymentTargetSummaries { get; set; } = new();
}
