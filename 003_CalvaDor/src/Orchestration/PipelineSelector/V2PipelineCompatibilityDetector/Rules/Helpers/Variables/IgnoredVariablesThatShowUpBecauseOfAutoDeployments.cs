/*
 * Holds a public static array of thirteen variable names covering deployment machines, machine
 * properties and the Tentacle agent, grouped as ones to ignore when automatic deployments bring
 * them in.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredVariablesThatShowUpBecauseOfAutoDeployments
{
    /// <summary>
    /// One entry is a literal string with a "[*]" suffix; every other entry is a SpecialVariables
    /// constant. How the suffix is matched depends on the code reading this array.
    /// </summary>
    public static string[] VariablesToIgnore =
    [
        SpecialVariables.Deployment.Machines,
        "Octopus.Environment.MachinesInRole[*]",
        SpecialVariables.Machine.TenantIds,
        SpecialVariables.Machine.Tags,
        SpecialVariables.Machine.Roles,
        SpecialVariables.Machine.DeploymentTargetType,
        SpecialVariables.Machine.CommunicationStyle,
        SpecialVariables.Machine.Name,
        SpecialVariables.Machine.Id,
        SpecialVariables.Machine.Hostname,
        SpecialVariables.Tentacle.Agent.ProgramDirectoryPath,
        SpecialVariables.Tentacle.Agent.InstanceName,
        SpecialVariables.Tentacle.Agent.ApplicationDirectoryPath
    ];
}
