/*
 * Lists Azure-related action variable names for web app target and publish options, resource group
 * template deployment, app settings and connection strings, Azure account credentials, and
 * legacy-mode flags. It also covers Service Fabric connection, security, certificate lookup,
 * upgrade and timeout settings. Most entries are constants from Octopus.Variables.Special, while
 * the resource group name, deployment type, app settings, connection strings and account variable
 * are string literals. Service Fabric is the largest group and has its own IsLegacyMode next to
 * the general Azure one.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

/// <summary>
/// The class is not static but its only member is static, so an instance exposes nothing the static
/// field does not already expose.
/// </summary>
public class IgnoredAzureVariables
{
    /// <summary>
    /// Literal entries are not tied to any constant, so a mistyped or renamed literal still
    /// compiles and just no longer equals the intended variable name. Like the other string[]
    /// lists, this array is a public, writable static field shared by every caller.
    /// </summary>
    public static string[] AzureVariablesToIgnore =
    {
        SpecialVariables.Action.AzureWebApp.WebAppName,
        SpecialVariables.Action.AzureWebApp.WebAppSlot,
        "Octopus.Action.Azure.ResourceGroupName",
        SpecialVariables.Action.AzureWebApp.UseChecksum,
        "Octopus.Action.Azure.DeploymentType",
        SpecialVariables.Action.AzureWebApp.RemoveAdditionalFiles,
        SpecialVariables.Action.AzureWebApp.AppOffline,
        SpecialVariables.Action.AzureWebApp.PreserveAppData,
        SpecialVariables.Action.AzureResourceGroup.ResourceGroupDeploymentMode,
        SpecialVariables.Action.AzureResourceGroup.ResourceGroupTemplate,
        SpecialVariables.Action.AzureResourceGroup.ResourceGroupTemplateParameters,
        SpecialVariables.Action.AzureResourceGroup.TemplateSource,
        "Octopus.Action.Azure.AppSettings",
        "Octopus.Action.Azure.ConnectionStrings",
        SpecialVariables.Action.AzureWebApp.PhysicalPath,
        SpecialVariables.Action.Azure.ClientId,
        SpecialVariables.Action.Azure.SubscriptionId,
        SpecialVariables.Action.Azure.TenantId,
        SpecialVariables.Action.Azure.Password,
        "Octopus.Action.AzureAccount.Variable",
        SpecialVariables.Action.Azure.IsLegacyMode,
        SpecialVariables.Action.ServiceFabric.IsLegacyMode,
        SpecialVariables.Action.ServiceFabric.ConnectionEndpoint,
        SpecialVariables.Action.ServiceFabric.SecurityMode,
        SpecialVariables.Action.ServiceFabric.ServerCertThumbprint,
        SpecialVariables.Action.ServiceFabric.ClientCertVariable,
        SpecialVariables.Action.ServiceFabric.AadCredentialType,
        SpecialVariables.Action.ServiceFabric.AadClientCredentialSecret,
        SpecialVariables.Action.ServiceFabric.AadUserCredentialUsername,
        SpecialVariables.Action.ServiceFabric.AadUserCredentialPassword,
        SpecialVariables.Action.ServiceFabric.CertificateFindType,
        SpecialVariables.Action.ServiceFabric.CertificateFindValueOverride,
        SpecialVariables.Action.ServiceFabric.CertificateStoreLocation,
        SpecialVariables.Action.ServiceFabric.CertificateStoreName,
        SpecialVariables.Action.ServiceFabric.PublishProfileFile,
        SpecialVariables.Action.ServiceFabric.ApplicationPackagePath,
        SpecialVariables.Action.ServiceFabric.DeployOnly,
        SpecialVariables.Action.ServiceFabric.UnregisterUnusedApplicationVersionsAfterUpgrade,
        SpecialVariables.Action.ServiceFabric.OverrideUpgradeBehavior,
        SpecialVariables.Action.ServiceFabric.OverwriteBehavior,
        SpecialVariables.Action.ServiceFabric.SkipPackageValidation,
        SpecialVariables.Action.ServiceFabric.CopyPackageTimeoutSec,
        SpecialVariables.Action.ServiceFabric.RegisterApplicationTypeTimeoutSec,
        SpecialVariables.Action.ServiceFabric.LogExtractedApplicationPackage
    };
}
