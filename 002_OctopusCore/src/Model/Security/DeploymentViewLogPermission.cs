/*
 * Permission to view deployment output logs, optionally scoped to one project and one environment,
 * where a blank scope matches any. Requests outside the scope yield DoesNotApply so the permission
 * set moves on to later permissions, and in-scope requests are decided by the base Permission
 * class.
 */
namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Deployments - View Output Log", 
        Verb = "View deployment output logs",
        Description = "Users can view the detailed output log (including any possibly sensitive information) from a deployment to an environment.",
        UseWhen = "You want to restrict who can view the output log of a deployment.")]
    public class DeploymentViewLogPermission : Permission, IRegardingProject, IRegardingEnvironment
    {
        public string ProjectId { get; set; }

        public string EnvironmentId { get; set; }

        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            // Project is checked before environment, so an out-of-scope request reports the
            // project reason first.
            if (!string.IsNullOrWhiteSpace(ProjectId) && !request.IsRegarding(ProjectId))
                return PermissionEvaluationResult.DoesNotApply("The request does not relate to this project.");

            if (!string.IsNullOrWhiteSpace(EnvironmentId) && !request.IsRegarding(EnvironmentId))
                return PermissionEvaluationResult.DoesNotApply("The request does not relate to this environment.");

            return base.Authorize(request);
        }
    }
}
