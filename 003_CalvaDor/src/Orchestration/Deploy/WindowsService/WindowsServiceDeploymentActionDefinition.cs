/*
 * Describes the Windows Service deployment step by reusing the package deployment definition and
 * overriding only its action type key, taken from the special variables, and its fixed display
 * name and description.
 */
using CalvaDor.Orchestration.Deploy.Package;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.WindowsService
{
    public class WindowsServiceDeploymentActionDefinition : PackageDeploymentActionDefinition
    {
        public override string ActionType
        {
            get { return SpecialVariables.Action.WindowsService.ActionTypeName; }
        }

        public override string Name
        {
            get { return "Deploy a Windows Service"; }
        }
        public override string Description
        {
            get { return "Deploy the contents of a package and configure a Windows Service."; }
        }
    }
}
