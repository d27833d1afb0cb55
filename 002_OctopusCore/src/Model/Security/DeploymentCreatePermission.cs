/*
 * Permission to deploy releases, optionally limited to one project and/or one environment. An
 * empty or whitespace id leaves that scope open.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Deployments - Deploy Release",
        Verb = "Deploy releases",
        Description = "Users can deploy a release to an environment.",
        UseWhen = "You want to restrict who can deploy to production."
    )]
    public class DeploymentCreatePermission : Permission, IRegardingProject, IRegardingEnvironment
    {
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }

        /// <summary>
        /// Each scope that is set must be covered by the request's document ids, or the permission
        /// reports that it does not apply. When both are set, both must be covered before the base
        /// class decides.
        /// </summary>
        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            if (!string.IsNullOrWhiteSpace(ProjectId))
            {
                if(!request.IsRegarding(ProjectId))
                    return PermissionEvaluationResult.DoesNotApply("The request does not relate to this project.");
            }

            if (!string.IsNullOrWhiteSpace(EnvironmentId))
            {
                if (!request.IsRegarding(EnvironmentId))
                    return PermissionEvaluationResult.DoesNotApply("The request does not relate to this environment.");
            }

            return base.Authorize(request);
        }
    }
}
