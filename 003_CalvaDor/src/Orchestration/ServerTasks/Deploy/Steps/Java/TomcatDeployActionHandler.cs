/*
 * Tomcat deploy step that reuses the Java archive deployment command unchanged and overrides only
 * its identity, texts and categories; unlike the base step, its categories leave out Package.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatDeployActionHandler : JavaDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Tomcat.DeployActionTypeName;
        public override string Name => "Deploy to Tomcat via Manager";
        public override string Description => "Deploy a Java application to Tomcat via the Tomcat Manager";

        public override ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.JavaAppServer
        };
    }
}
