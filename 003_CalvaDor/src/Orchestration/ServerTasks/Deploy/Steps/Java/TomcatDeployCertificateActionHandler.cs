/*
 * Step that deploys a certificate to Tomcat. It runs the java-library command of the standard
 * Calamari flavour with the Java integration library attached. The operation is selected by
 * passing this step's Id as the actionType argument. Keywords and Features have no setter, are
 * never assigned and stay null.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatDeployCertificateActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName;
        public string Name => "Deploy a certificate to Tomcat";
        public string Description => "Deploy a certificate to Tomcat 7+";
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
            // Fully qualified because the Calamari contracts namespace is not imported here. Only
            // the actionType value separates this command from the other java-library steps.
            var builder = context.CalamariCommand(Extensibility.Sashimi.Server.Contracts.Calamari.CalamariFlavours.CalamariStandard, "java-library")
                                 .WithArgument("actionType", Id)
                                 .WithTool(JavaTools.IntegrationLibrary);
            return builder;
        }
    }
}
