/*
 * Defines the step that imports a certificate into the Windows certificate store through the
 * import-certificate command of the standard Calamari flavour. GetCommand builds that command and
 * restricts it to win-x64 machines. It also marks the command for exclusive execution unless the
 * deployment mutex bypass variable is set.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Certificates
{
    public class ImportCertificateActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.Certificate.ActionTypeName;
        public string Name => "Import Certificate";
        public string Description => "Imports an X.509 Certificate managed by Octopus into the Windows Certificate Store";

        /// <summary>
        /// Has no setter and is never assigned, so it always reads null; Features below behaves the
        /// same way.
        /// </summary>
        public string? Keywords { get; }
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;

        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.Certificate,
            ActionHandlerCategories.WindowsServer
        };

        public IEnumerable<string>? Features { get; }

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        static ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            var builder = context
                          .CalamariCommand(CalamariFlavours.CalamariStandard, "import-certificate")
                          .WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(new[] { "win-x64" }));

            // Only whether the variable resolves to null is checked, not its value. Any value at
            // all, including one such as False, leaves the exclusive isolation off.
            if (context.Variables.Get(SpecialVariables.BypassDeploymentMutex) == null)
            {
                // Reached only when the bypass variable is absent. The builder is then marked for
                // exclusive execution isolation before it is returned.
                builder.WithIsolation(ExecutionIsolation.Exclusive);
            }
            return builder;
        }
    }
}
