/*
 * Registers the VHD deployment step by giving it an identifier, display name and description. All
 * package handling is inherited from the base package deployment handler. It attaches no platform
 * constraint to the command it builds.
 */
using System;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Infrastructure;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.WindowsService;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Vhd
{
    public class VhdDeploymentActionHandler : BasePackageDeploymentActionHandler
    {
        /// <summary>
        /// The identifier is read from the shared special-variables table rather than written here,
        /// so it stays in step with other code that reads the same VHD action type name.
        /// </summary>
        public override string Id => SpecialVariables.Action.Vhd.ActionTypeName;
        public override string Name => "Deploy a VHD";
        public override string Description => "Deploy a VHD from a package and add it to a Hyper-V virtual machine.";

        /// <summary>
        /// Returns the builder unchanged, so unlike the Windows Service handler this step is not
        /// pinned to any platform.
        /// </summary>
        protected override ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder)
        {
            return builder;
        }
    }
}
