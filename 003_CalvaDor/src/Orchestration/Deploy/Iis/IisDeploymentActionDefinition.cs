/*
 * Reuses the package deployment definition for IIS steps, overriding only the action type name,
 * display name and description shown for the step.
 */
using CalvaDor.Orchestration.Deploy.Package;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Iis
{
    public class IisDeploymentActionDefinition : PackageDeploymentActionDefinition
    {
        public override string ActionType => SpecialVariables.Action.Iis.ActionTypeName;

        public override string Name => "Deploy to IIS";

        public override string Description => "Deploy the contents of a package to a Website, a Web Application or a Virtual Directory.";
    }
}
