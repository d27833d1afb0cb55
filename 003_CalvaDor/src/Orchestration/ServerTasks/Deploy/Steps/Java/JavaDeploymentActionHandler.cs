/*
 * Deploys a Java archive by running the deploy-java-archive command of the standard Calamari
 * flavour, with the Java integration library attached as a tool. The archive path comes from the
 * current deployment's package file path variable. Id, Name, Description and Categories are
 * virtual so that the Tomcat and WildFly deploy steps can reuse this same command under their own
 * identity.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaDeploymentActionHandler: IActionHandler
    {
        public virtual string Id => SpecialVariables.Action.JavaArchive.DeployActionTypeName;
        public virtual string Name => "Deploy Java Archive";
        public virtual string Description => "Deploy a Java Archive to one or more deployment targets";
        /// <summary>
        /// Has no setter and is never assigned, so it always reads null; Features below behaves the
        /// same way.
        /// </summary>
        public string? Keywords { get; }
        public bool ShowInStepTemplatePickerUI => true;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;

        public virtual ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Package,
            ActionHandlerCategories.JavaAppServer
        };

        public IEnumerable<string>? Features { get; }

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return GetCalamariCommand(context);
        }

        private static ICalamariCommandBuilder GetCalamariCommand(IActionHandlerContext context)
        {
            // Read from the variables each time a command is built and passed on unchanged as the
            // archive argument.
            var archive = context.Variables.Get(SpecialVariables.Tentacle.CurrentDeployment.PackageFilePath);

            // The Id is not passed as an argument, so subclasses produce the same command and
            // arguments as this class.
            return context.CalamariCommand(CalamariFlavours.CalamariStandard, "deploy-java-archive")
                .WithArgument("archive", archive)
                .WithTool(JavaTools.IntegrationLibrary);
        }
    }
}
