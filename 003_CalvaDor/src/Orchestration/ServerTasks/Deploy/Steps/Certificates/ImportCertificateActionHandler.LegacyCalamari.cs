/*
 * Builds the deployment step that imports a certificate into the Windows certificate store by
 * running a command of the legacy Calamari flavour named "import-certificate". GetCommand hands
 * straight off to a static helper, which limits the command to the listed platforms and makes it
 * run exclusively unless the deployment mutex is bypassed.
 */
using JetBrains.Annotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;
using System;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Certificates
{
    public class ImportCertificateActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.Certificate.ActionTypeName;
        public string Name => "Import Certificate";
        public string Description => "Imports an X.509 Certificate managed by Octopus into the Windows Certificate Store";
        public string? Keywords => null;
        public bool ShowInStepTemplatePickerUI => true;
        /// <summary>
        /// Both flags are true, so the step can run on a deployment target and runs in that
        /// machine's context when used as a child step.
        /// </summary>
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;
        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.Certificate,
            ActionHandlerCategories.WindowsServer
        };
        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        static ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // Only the netfx and win-x64 platforms are allowed; the list becomes the array that
            // the platform constraint takes.
            var calamariManifests = new List<string> { "netfx", "win-x64" };

            var calamariCmd = context.CalamariCommand(CalamariFlavours.CalamariLegacy, "import-certificate")
                                     .WithPlatformConstraint(new CalamariRestrictToPlatformConstraint(calamariManifests.ToArray()));

            // The test is only whether the bypass variable is present, so any value it holds turns
            // exclusive isolation off.
            if (context.Variables.Get(SpecialVariables.BypassDeploymentMutex) == null)
            {
                //Importing certificates is not thread safe
                calamariCmd.WithIsolation(ExecutionIsolation.Exclusive);
            }

            // The builder is returned as is, so GetCommand never returns null for this step.
            return calamariCmd;
        }
    }
}
