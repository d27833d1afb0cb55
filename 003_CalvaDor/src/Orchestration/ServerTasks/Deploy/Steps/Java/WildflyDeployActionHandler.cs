/*
 * WildFly or EAP deploy step that reuses the Java archive deployment command unchanged and
 * overrides only its identity, texts and categories; unlike the base step, its categories leave
 * out Package.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class WildflyDeployActionHandler : JavaDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.WildFly.DeployActionTypeName;
        public override string Name => "Deploy to WildFly or EAP";
        public override string Description => "Deploy a Java application to WildFly 10+, or Red Hat JBoss EAP 6+";

        public override ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.JavaAppServer
        };
    }
}
