/*
 * Step that configures a certificate in a WildFly or EAP server. It runs the java-library command
 * of the standard Calamari flavour with the Java integration library attached. This step's Id is
 * passed as the actionType argument to choose the operation. It lists only the Certificate
 * category, and Keywords and Features stay null.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class WildflyDeployCertificateActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.WildFly.CertificateActionTypeName;
        public string Name => "Configure certificate for WildFly or EAP";
        public string Description => "Configure a certificate in a Wildfly 10+ or EAP 6+ server";
        public string? Keywords { get; }
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;


        public ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.Certificate
        };

        public IEnumerable<string>? Features { get; }


        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        private ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // Fully qualified because the Calamari contracts namespace is not imported here. The
            // Id sent as actionType is the only part that differs from the other java-library
            // steps.
            var builder = context.CalamariCommand(Extensibility.Sashimi.Server.Contracts.Calamari.CalamariFlavours.CalamariStandard, "java-library")
                                 .WithArgument("actionType", Id)
                                 .WithTool(JavaTools.IntegrationLibrary);
            return builder;
        }
    }
}
