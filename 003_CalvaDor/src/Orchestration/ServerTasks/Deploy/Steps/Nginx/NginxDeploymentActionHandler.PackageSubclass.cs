/*
 * Gives the NGINX step its own id, name and description while inheriting the package handler's
 * Execute. It therefore runs the same target-type dispatch, and its missing-target error uses the
 * NGINX name.
 */
using Octopus.Core.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Package;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Nginx
{
    public class NginxDeploymentActionHandler : PackageDeploymentActionHandler
    {
        public override string Id => SpecialVariables.Action.Nginx.ActionTypeName;
        public override string Name => "Deploy to NGINX";
        public override string Description => "Deploy the contents of a package and configure NGINX";
    }
}
