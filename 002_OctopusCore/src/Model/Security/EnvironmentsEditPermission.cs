/*
 * Permission to edit environments, optionally limited to one environment id.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Environments - Edit",
        Verb = "Edit environments",
        Description = "Users can edit environments, including creating or deleting environments, or adding machines to an environment.",
        UseWhen = "You want to prevent a group from accidentally tampering with your production environment."
    )]
    public class EnvironmentsEditPermission : Permission, IRegardingEnvironment
    {
        public string EnvironmentId { get; set; }

        /// <summary>
        /// When EnvironmentId is set, a request that does not cover it, either exactly or through a
        /// matching wildcard, gets DoesNotApply. Otherwise the base class decides.
        /// </summary>
        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            if (!string.IsNullOrWhiteSpace(EnvironmentId))
            {
                if (!request.IsRegarding(EnvironmentId))
                    return PermissionEvaluationResult.DoesNotApply("The request does not relate to this environment.");
            }

            return base.Authorize(request);
        }
    }
}
