/*
 * Runs a package deployment through a context-driven handler, choosing the action from the
 * deployment target type. No type is a controlled failure, and cloud regions and Service Fabric
 * clusters are skipped with success. Azure cloud services and web apps run an Azure-flavoured
 * command, and every other type runs the standard deploy-package command with the staged package.
 * Id, Name and Description are virtual for subclasses such as the NGINX handler.
 */
using System;
using Octopus.Core.Variables;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Azure;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public class PackageDeploymentActionHandler : IActionHandler
    {
        public virtual string Id => SpecialVariables.Action.Package.ActionTypeName;
        public virtual string Name => "Deploy a Package";
        public virtual string Description => "Deploy the contents of a package to one or more deployment targets.";
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;
        public IActionHandlerResult Execute(IActionHanderContext context)
        {
            // Checked first, so the .Value reads below only run when a target type is present; the
            // message uses the virtual Name, so subclasses report their own step name.
            if (context.DeploymentTargetType.None())
                throw new ControlledFailureException("The " + Name + " step must run against a deployment target");
            // Skipped targets return a success result so the step passes for them; the machine
            // name falls back to <unknown> when the context has none.
            if (context.DeploymentTargetType.Value == DeploymentTargetType.CloudRegion)
            {
                context.Log.Info($"The machine {context.DeploymentTargetName.SomeOr("<unknown>")} will not be deployed to because it is a Cloud Region.");
                return new SuccessActionHandlerResult();
            }
            if (context.DeploymentTargetType.Value == DeploymentTargetType.AzureServiceFabricCluster)
            {
                context.Log.Info($"The machine {context.DeploymentTargetName.SomeOr("<unknown>")} will not be deployed to because it is a Service Fabric Cluster.");
                return new SuccessActionHandlerResult();
            }
            // Both Azure target types share RunAzureCommand and differ only in the command name
            // passed.
            if (context.DeploymentTargetType.Value == DeploymentTargetType.AzureCloudService)
            {
                return RunAzureCommand(context, "deploy-azure-cloud-service");
            }
            if (context.DeploymentTargetType.Value == DeploymentTargetType.AzureWebApp)
            {
                return RunAzureCommand(context, "deploy-azure-web");
            }
            // Fallback for all remaining target types, using the plain CalamariFlavour.Calamari
            // deploy-package command with the staged package argument.
            return context.RunCalamariCommand(CalamariFlavour.Calamari, "deploy-package").WithStagedPackageArgument().Execute();
        }

        /// <summary>
        /// Builds the Azure command in order: CalamariAzure flavour, an extensions argument naming
        /// the AzureTools assembly, the staged package, then the Azure tool settings from the
        /// context. It then executes it.
        /// </summary>
        static IActionHandlerResult RunAzureCommand(IActionHanderContext context, string command)
        {
            return context
                .RunCalamariCommand(CalamariFlavour.CalamariAzure, command)
                .WithArgument("extensions", AzureTools.AssemblyName)
                .WithStagedPackageArgument()
                .WithAzureTools(context)
                .Execute();
        }
    }
}
