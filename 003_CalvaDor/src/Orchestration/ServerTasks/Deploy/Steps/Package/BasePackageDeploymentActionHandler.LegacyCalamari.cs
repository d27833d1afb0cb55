/*
 * Supplies the package deployment handler's descriptive metadata and builds its command. That
 * command is a legacy Calamari "deploy-package" command carrying the staged package. Each derived
 * handler may then restrict it to certain platforms through HandlePlatformRestrictions.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using IActionHandler = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public abstract partial class BasePackageDeploymentActionHandler : IActionHandler
    {
        /// <summary>
        /// Name, Description and Categories are virtual so derived handlers, such as the VHD and
        /// Windows Service ones, can replace them.
        /// </summary>
        public virtual string Name => "Deploy a Package";
        public virtual string Description => "Deploy the contents of a package to one or more deployment targets.";
        public string? Keywords => null;

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        /// <summary>
        /// A new array is built on every read, so a caller that changes the returned array does not
        /// affect what other callers see.
        /// </summary>
        public virtual ActionHandlerCategory[] Categories => new[]
                                                             {
                                                                 ActionHandlerCategory.BuiltInStep,
                                                                 ActionHandlerCategory.Package,
                                                             };
        public IEnumerable<string>? Features => null;

        /// <summary>
        /// The task log is not used; the command depends only on the context.
        /// </summary>
        public virtual IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        ILegacyCalamariCloudCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // The builder is converted with AsLegacyBuilder before the restriction hook runs, so
            // subclasses work on ILegacyCalamariCloudCommandBuilder. The context's
            // DefaultWindowsCalamariToNetCore flag is passed through so a subclass can widen its
            // platform list.
            return HandlePlatformRestrictions(context.CalamariCommand(CalamariFlavours.CalamariLegacy, "deploy-package")
                                                     .WithStagedPackageArgument().AsLegacyBuilder(), context.DefaultWindowsCalamariToNetCore);
        }
    }
}
