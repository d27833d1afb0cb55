/*
 * Lists Terraform variable names as string literals only, with no special-variable constants. Most
 * sit under Octopus.Action.Terraform and cover template and parameters, file substitution,
 * plugins, workspace, custom executable, log file attachment, extra init and action parameters,
 * var files, environment variables and accounts.
 */
namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredTerraformVariables
{
    /// <summary>
    /// The two plan output names carry no Octopus prefix and the CLI path sits under
    /// Octopus.Calamari, so these three do not share the Octopus.Action.Terraform prefix of the
    /// rest.
    /// </summary>
    public static string[] TerraformVariablesToIgnore =
    [
        "Octopus.Action.Terraform.Template",
        "Octopus.Action.Terraform.TemplateParameters",
        "Octopus.Action.Terraform.RunAutomaticFileSubstitution",
        "Octopus.Action.Terraform.ManagedAccount",
        "Octopus.Action.Terraform.AzureAccount",
        "Octopus.Action.Terraform.AllowPluginDownloads",
        "Octopus.Action.Terraform.PluginsDirectory",
        "Octopus.Action.Terraform.TemplateDirectory",
        "Octopus.Action.Terraform.FileSubstitution",
        "Octopus.Action.Terraform.Workspace",
        "Octopus.Action.Terraform.CustomTerraformExecutable",
        "Octopus.Action.Terraform.AttachLogFile",
        "Octopus.Action.Terraform.AdditionalInitParams",
        "Octopus.Action.Terraform.AdditionalActionParams",
        "Octopus.Action.Terraform.VarFiles",
        "Octopus.Action.Terraform.ManagedAccount",
        "Octopus.Action.Terraform.AzureAccount",
        "TerraformPlanOutput",
        "TerraformPlanDetailedExitCode",
        "Octopus.Action.Terraform.EnvVariables",
        "Octopus.Calamari.TerraformCliPath",
    ];
}
