/*
 * Supplies a fixed ordered list of action type names, mixing literal type strings with names taken
 * from special variable and ArgoCD constants.
 */
using System.Collections.Generic;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ActionTemplates
{
    /// <summary>
    /// Each entry carries only its position, so inserting a type shifts the index of every later
    /// entry. Both kustomize spellings and the three Docker action names sit as separate entries. A
    /// type not in the list has no position, and List.IndexOf returns -1 for it.
    /// </summary>
    public static class ActionTypeOrder
    {
        /// <summary>
        /// The expression-bodied getter builds a new list on every read, so a caller may sort or
        /// change its copy without affecting later reads. The cost is an allocation each time, so
        /// read it once into a local rather than inside a loop.
        /// </summary>
        public static List<string> CustomActionTypeOrder => new()
        {
            "deploy-a-bicep-template",
            "aws-ecs",
            ArgoCDActionNames.UpdateArgoCDApplicationImageTags,
            ArgoCDActionNames.UpdateArgoCDApplicationManifests,

            "Octopus.HelmChartUpgrade",
            "Octopus.KubernetesDeployRawYaml",
            "kustomize",
            "Octopus.Kubernetes.Kustomize",
            SpecialVariables.Action.Script.ActionTypeName,
            "Octopus.AzurePowerShell",
            "Octopus.AwsRunScript",
            SpecialVariables.Action.Iis.ActionTypeName,
            SpecialVariables.Action.Package.ActionTypeName,
            "Octopus.AzureAppService",
            "aws-ecs-update-service",
            SpecialVariables.Action.WindowsService.ActionTypeName,
            "Octopus.GoogleCloudScripting",
            "Octopus.AzureWebApp",
            "Octopus.AzureResourceGroup",
            "Octopus.AzureServiceFabricApp",
            "Octopus.AzureServiceFabricPowerShell",
            "Octopus.AwsRunCloudFormation",
            "Octopus.AwsApplyCloudFormationChangeSet",
            "Octopus.AwsDeleteCloudFormation",
            "Octopus.AwsCreateS3",
            "Octopus.AwsUploadS3",
            SpecialVariables.Action.Certificate.ActionTypeName,
            SpecialVariables.Action.Nginx.ActionTypeName,
            SpecialVariables.Action.Docker.ActionTypeNameForNetwork,
            SpecialVariables.Action.Docker.ActionTypeNameForRun,
            SpecialVariables.Action.Docker.ActionTypeNameForStop,
            SpecialVariables.Action.Email.ActionTypeName,
            SpecialVariables.Action.HealthCheck.ActionTypeName,
            SpecialVariables.Action.Package.TransferPackageActionTypeName,
            SpecialVariables.Action.Manual.ActionTypeName,
            SpecialVariables.Action.JavaArchive.DeployActionTypeName,
            SpecialVariables.Action.Tomcat.DeployActionTypeName,
            SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName,
            SpecialVariables.Action.Tomcat.StateActionTypeName,
            SpecialVariables.Action.WildFly.DeployActionTypeName,
            SpecialVariables.Action.WildFly.CertificateActionTypeName,
            SpecialVariables.Action.WildFly.StateActionTypeName,
            SpecialVariables.Action.JavaKeystore.CertificateActionTypeName,
            SpecialVariables.Action.Vhd.ActionTypeName,
            "Octopus.KubernetesRunScript",
            "Octopus.KubernetesDeployContainers",
            "Octopus.KubernetesDeployConfigMap",
            "Octopus.KubernetesDeployService",
            "Octopus.KubernetesDeployIngress",
            "Octopus.KubernetesDeploySecret"
        };
    }
}
