/*
 * Registers the NGINX package step by overriding only the action type, name and description.
 * Machine selection and the non-virtual handler type StepOnlyRunsOnNewPipeline come from the
 * package deployment definition.
 */
using Octopus.Core.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Nginx
{
    public class NginxDeploymentActionDefinition : PackageDeploymentActionDefinition
    {
        public override string ActionType => SpecialVariables.Action.Nginx.ActionTypeName;
        public override string Name => "Deploy to NGINX";
        public override string Description => "Deploy the contents of a package and configure NGINX";
    }
}
