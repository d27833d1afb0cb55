/*
 * Declares which deployment target types are Azure types and supplies the health-check action
 * handler for each of them. Handlers come from injected factory delegates, so each request calls
 * the matching factory at that moment rather than reusing a stored instance. A type outside the
 * three Azure types yields None.
 */
using System;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure;

namespace CalvaDor.Orchestration.Targets.Azure
{
    public class AzureTargetTypesProvider : IDeploymentTargetTypesProvider
    {
        private readonly Func<AzureWebAppHealthCheckActionHandler> webAppHealthCheckFactory;
        private readonly Func<AzureCloudServiceHealthCheckActionHandler> cloudServiceHealthCheckFactory;
        private readonly Func<AzureServiceFabricAppHealthCheckActionHandler> serviceFabricHealthCheckFactory;

        public AzureTargetTypesProvider(
            Func<AzureWebAppHealthCheckActionHandler> webAppHealthCheckFactory,
            Func<AzureCloudServiceHealthCheckActionHandler> cloudServiceHealthCheckFactory,
            Func<AzureServiceFabricAppHealthCheckActionHandler> serviceFabricHealthCheckFactory)
        {
            this.webAppHealthCheckFactory = webAppHealthCheckFactory;
            this.cloudServiceHealthCheckFactory = cloudServiceHealthCheckFactory;
            this.serviceFabricHealthCheckFactory = serviceFabricHealthCheckFactory;
        }

        /// <summary>
        /// Builds a new array on every read, listing exactly the three types that
        /// HealthCheckActionHandlerForTargetType can answer.
        /// </summary>
        public DeploymentTargetType[] DeploymentTargetTypes
            => new[] { DeploymentTargetType.AzureWebApp, DeploymentTargetType.AzureCloudService, DeploymentTargetType.AzureServiceFabricCluster };

        /// <summary>
        /// Maps each type to its factory; for example, AzureCloudService calls
        /// cloudServiceHealthCheckFactory and wraps the handler in Some. Any other type returns
        /// None instead of throwing.
        /// </summary>
        public Maybe<IActionHandler> HealthCheckActionHandlerForTargetType(DeploymentTargetType deploymentTargetType)
        {
            if (deploymentTargetType == DeploymentTargetType.AzureWebApp)
                return Maybe<IActionHandler>.Some(webAppHealthCheckFactory());
            if (deploymentTargetType == DeploymentTargetType.AzureCloudService)
                return Maybe<IActionHandler>.Some(cloudServiceHealthCheckFactory());
            if (deploymentTargetType == DeploymentTargetType.AzureServiceFabricCluster)
                return Maybe<IActionHandler>.Some(serviceFabricHealthCheckFactory());
            return Maybe<IActionHandler>.None;
        }
    }
}
