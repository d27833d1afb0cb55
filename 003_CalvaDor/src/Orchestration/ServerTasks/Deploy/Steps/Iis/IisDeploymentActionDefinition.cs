/*
 * Specialises the package deployment definition for IIS. Only the action type, name and
 * description are overridden, so target selection and the handler come from
 * PackageDeploymentActionDefinition.
 */
using Octopus.Core.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Iis
{
    public class IisDeploymentActionDefinition : PackageDeploymentActionDefinition
    {
        public override string ActionType => SpecialVariables.Action.Iis.ActionTypeName;

        public override string Name => "Deploy to IIS";

        public override string Description => "Deploy the contents of a package to a Website, a Web Application or a Virtual Directory.";
    }
}
