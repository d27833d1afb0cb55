/*
 * Step that starts or stops an application in Tomcat through the Tomcat Manager. It runs the
 * java-library command of the standard Calamari flavour with the Java integration library, passing
 * this step's Id as the actionType argument to choose the operation. Keywords and Features are
 * never assigned and stay null.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatStateActionHandler : IActionHandler
    {
        public string Id => SpecialVariables.Action.Tomcat.StateActionTypeName;
        public string Name => "Start or Stop App in Tomcat";
        public string Description =>  "Start or Stop an Deployment in Tomcat via the Tomcat Manager";
        public string? Keywords { get; }
        public bool ShowInStepTemplatePickerUI => true;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;

        public bool CanRunOnDeploymentTarget => true;


        public ActionHandlerCategory[] Categories =>
        [
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.JavaAppServer
        ];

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
