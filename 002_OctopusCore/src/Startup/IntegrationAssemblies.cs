/*
 * Gathers, in a single fixed sequence, the assemblies holding a set of cloud and tooling
 * integration modules. Each assembly is found through the type of one module it contains, so no
 * assembly is loaded by name.
 */
using System.Collections.Generic;
using System.Reflection;
using Octopus.Aws;
using Octopus.Kubernetes;
using CalvaDor.Extensibility.Sashimi.AzureServiceFabric;
using CalvaDor.Extensibility.Sashimi.Aws.Accounts;
using CalvaDor.Extensibility.Sashimi.Aws.Common;
using CalvaDor.Extensibility.Sashimi.Azure.Accounts;
using CalvaDor.Extensibility.Sashimi.Azure.Common;
using CalvaDor.Extensibility.Sashimi.AzureAppService;
using CalvaDor.Extensibility.Sashimi.AzureCloudService;
using CalvaDor.Extensibility.Sashimi.AzureResourceGroup;
using CalvaDor.Extensibility.Sashimi.AzureScripting;
using CalvaDor.Extensibility.Sashimi.AzureWebApp;
using CalvaDor.Extensibility.Sashimi.GoogleCloud.Accounts;
using CalvaDor.Extensibility.Sashimi.GoogleCloud.Scripting;
using CalvaDor.Extensibility.Sashimi.Terraform;

namespace Octopus.Core.Startup;

public static class IntegrationAssemblies
{
    /// <summary>
    /// Built once when the class is first used, in the order listed. If two of the listed module
    /// types live in the same assembly, that assembly appears twice, so callers should not assume
    /// the entries are distinct.
    /// </summary>
    public static IEnumerable<Assembly> Assemblies { get; } = new[]
    {
        typeof(AwsModule).Assembly,
        typeof(KubernetesModule).Assembly,
        typeof(GoogleCloudScriptingModule).Assembly,
        typeof(TerraformModule).Assembly,
        typeof(AzureCommonModule).Assembly,
        typeof(AzureAccountModule).Assembly,
        typeof(AmazonWebServicesAccountModule).Assembly,
        typeof(AmazonWebServicesCommonModule).Assembly,
        typeof(AzureWebAppModule).Assembly,
        typeof(AzureServiceFabricModule).Assembly,
        typeof(AzureCloudServiceModule).Assembly,
        typeof(AzureResourceGroupModule).Assembly,
        typeof(AzureScriptingModule).Assembly,
        typeof(AzureAppServiceModule).Assembly,
        typeof(GoogleCloudAccountModule).Assembly,
    };
}
