/*
 * Lists the health check step variable names for check type, error handling, and whether machines
 * are included in the deployment.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredHealthCheckVariables
{
    public static string[] HealthCheckVariablesToIgnore =
    {
        SpecialVariables.Action.HealthCheck.Type,
        SpecialVariables.Action.HealthCheck.ErrorHandling,
        SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment
    };
}
