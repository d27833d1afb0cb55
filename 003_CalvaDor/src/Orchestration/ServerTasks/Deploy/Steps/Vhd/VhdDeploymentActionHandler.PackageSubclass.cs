/*
 * Overrides only Id, Name and Description of the package deployment handler, so a VHD step runs
 * the inherited package deployment logic. Id uses the same action type name as
 * VhdDeploymentActionDefinition.
 */
using Octopus.Core.Model.Execution;
using Octopus.Core.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Scripting;
using CalvaDor.Extensibility.Scripting.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using Octopus.Shared.Services;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd
{
    public class VhdDeploymentActionHandler : PackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;

        public override string Name => "Deploy a VHD";

        public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";
    }
}
