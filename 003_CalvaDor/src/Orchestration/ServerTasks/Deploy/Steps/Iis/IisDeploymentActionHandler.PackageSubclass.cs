/*
 * Specialises the package deployment handler by setting its Id to the IIS action type and giving
 * it its own name and description. All deployment behaviour is inherited unchanged from
 * PackageDeploymentActionHandler.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;
using CalvaDor.Orchestration.Targets;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Iis
{
    public class IisDeploymentActionHandler : PackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Iis.ActionTypeName;
        public override string Name => "Deploy to IIS";
        public override string Description => "Deploy the contents of a package to a Website, a Web Application or a Virtual Directory.";
    }
}
