/*
 * Reuses the package deployment definition and overrides only the Windows Service action type,
 * name and description. Every other setting is inherited from the package base.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService
{
    public class WindowsServiceDeploymentActionDefinition : Package.PackageDeploymentActionDefinition
    {
        public override string ActionType => SpecialVariables.Action.WindowsService.ActionTypeName;
        public override string Name => "Deploy a Windows Service";
        public override string Description => "Deploy the contents of a package and configure a Windows Service.";
    }
}
