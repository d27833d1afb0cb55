/*
 * Maps a deployment target type to the communication style enum, and uses that mapping to decide
 * whether a target is a step-package target. The lookup is by the type's Id string, except for the
 * cloud region type, which is matched by equality before the Id is examined.
 */
using System;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Extensions
{
    public static class DeploymentTargetTypeExtensionMethods
    {
        public static CommunicationStyle ToCommunicationStyle(this DeploymentTargetType type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            // Cloud region targets have no communication channel, so they map to None whatever
            // their Id is.
            if (type == CloudRegionEndpoint.CloudRegionDeploymentTargetType)
                return CommunicationStyle.None;

            // Ids match exactly and case-sensitively; any id not listed, including a differently
            // cased known one, falls through to PolyglotTool.
            return type.Id switch
            {
                "TentaclePassive" => CommunicationStyle.TentaclePassive,
                "TentacleActive" => CommunicationStyle.TentacleActive,
                "KubernetesTentacle" => CommunicationStyle.KubernetesTentacle,
                "Ssh" => CommunicationStyle.Ssh,
                "OfflineDrop" => CommunicationStyle.OfflineDrop,
                "AzureWebApp" => CommunicationStyle.AzureWebApp,
                "Ftp" => CommunicationStyle.Ftp,
                "AzureCloudService" => CommunicationStyle.AzureCloudService,
                "AzureServiceFabricCluster" => CommunicationStyle.AzureServiceFabricCluster,
                "Kubernetes" => CommunicationStyle.Kubernetes,
                "AwsEcsCluster" => CommunicationStyle.AwsEcsCluster,
                _ => CommunicationStyle.PolyglotTool,
            };
        }
        
        /// <summary>
        /// A target counts as step-package exactly when its Id is not one of the known ids above; a
        /// null type throws.
        /// </summary>
        public static bool IsStepPackageDeploymentTarget(this DeploymentTargetType deploymentTargetType) =>
            deploymentTargetType.ToCommunicationStyle() == CommunicationStyle.PolyglotTool;
    }
}
