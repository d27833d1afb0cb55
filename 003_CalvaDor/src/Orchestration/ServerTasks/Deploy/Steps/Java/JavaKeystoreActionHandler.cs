/*
 * Step that deploys a Java keystore to the target filesystem. It runs the java-library command of
 * the standard Calamari flavour with the Java integration library attached. The operation to
 * perform is named by passing this step's Id as the actionType argument. Keywords and Features are
 * never assigned and stay null.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaKeystoreActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.JavaKeystore.CertificateActionTypeName;
        public string Name => "Deploy a keystore to the filesystem";
        public string Description => "Deploy a Java keystore to target filesystem";
        public string? Keywords { get; }
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;


        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.Certificate,
            ActionHandlerCategories.JavaAppServer
        };

        public IEnumerable<string>? Features { get; }


        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        private ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // The flavour is written fully qualified because the Calamari contracts namespace is
            // not imported in this file. The actionType argument is what tells this step apart
            // from the other steps that build the same java-library command.
            var builder = context.CalamariCommand(Extensibility.Sashimi.Server.Contracts.Calamari.CalamariFlavours.CalamariStandard, "java-library")
                                 .WithArgument("actionType", Id)
                                 .WithTool(JavaTools.IntegrationLibrary);
            return builder;
        }
    }
}
