/*
 * Lists Google Cloud variable names as string literals only: service-account impersonation, VM
 * service-account use, service-account emails, the account variable, the JSON key, project, region
 * and zone.
 */
namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredGcpVariables
{
    public static string[] GcpVariablesToIgnore =
    [
        "Octopus.Action.GoogleCloud.ImpersonateServiceAccount",
        "Octopus.Action.GoogleCloud.UseVMServiceAccount",
        "Octopus.Action.GoogleCloud.ServiceAccountEmails",
        "Octopus.Action.GoogleCloudAccount.Variable",
        "Octopus.Action.GoogleCloud.Project",
        "Octopus.Action.GoogleCloud.Region",
        "Octopus.Action.GoogleCloud.Zone",
        "Octopus.Action.GoogleCloudAccount.JsonKey"
    ];
}
