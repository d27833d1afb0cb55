/*
 * Shares the metadata and command construction for package-deployment steps. GetCommand builds a
 * standard Calamari "deploy-package" command with the staged package attached. It then passes that
 * builder through the abstract HandlePlatformRestrictions hook, so each subclass can add or omit
 * platform constraints before the command is returned.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package
{
    public abstract class BasePackageDeploymentActionHandler : IActionHandler
    {
        public abstract string Id { get; }

        public virtual string Name => "Deploy a Package";

        public virtual string Description =>
            "Deploy the contents of a package to one or more deployment targets.";

        public string? Keywords => null;

        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;

        public virtual ActionHandlerCategory[] Categories { get; } =
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package
        };

        public IEnumerable<string>? Features => null;

        public virtual IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // The staged-package argument is added before the hook runs. Subclasses therefore
            // receive a builder that already carries the package and only adjust where it may run.
            return HandlePlatformRestrictions(
                context.CalamariCommand(CalamariFlavours.CalamariStandard, "deploy-package")
                    .WithStagedPackageArgument());
        }

        /// <summary>
        /// Implementations return the builder to use. Returning the same builder unchanged, as the
        /// generic package handler does, adds no constraint.
        /// </summary>
        protected abstract ICalamariCommandBuilder HandlePlatformRestrictions(ICalamariCommandBuilder builder);
    }
}
