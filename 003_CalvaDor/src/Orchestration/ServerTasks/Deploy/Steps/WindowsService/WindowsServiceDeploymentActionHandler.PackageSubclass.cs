/*
 * Overrides only Id, Name and Description of the package deployment handler, so a Windows Service
 * step runs the inherited package deployment logic. Id uses the same action type name as
 * WindowsServiceDeploymentActionDefinition.
 */
using System;
using Octopus.Core.Model.Execution;
using Octopus.Core.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Scripting;
using CalvaDor.Extensibility.Scripting.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Shared.Services;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService
{
    public class WindowsServiceDeploymentActionHandler : PackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.WindowsService.ActionTypeName;

        public override string Name => "Deploy a Windows Service";

        public override string Description => "Deploy the contents of a package and configure a Windows Service.";
    }
}
