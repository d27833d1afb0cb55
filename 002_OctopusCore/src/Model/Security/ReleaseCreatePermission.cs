/*
 * Permission to create or edit releases, optionally limited to one project id. Whether a release
 * can be deployed is decided separately.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Releases - Create",
        Verb = "Create releases",
        Description = "Users can add new (or edit) releases for a project. Note: this only covers creation of releases - it does not control whether users can deploy releases.",
        UseWhen = "You want to limit which groups have the ability to create a new release of your application."
    )]
    public class ReleaseCreatePermission : Permission, IRegardingProject
    {
        public string ProjectId { get; set; }

        /// <summary>
        /// When ProjectId is set, the request's document ids must cover it, either exactly or
        /// through a wildcard, or the permission does not apply. Otherwise the base class decides.
        /// </summary>
        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            if (!string.IsNullOrWhiteSpace(ProjectId))
            {
                if (!request.IsRegarding(ProjectId))
                    return PermissionEvaluationResult.DoesNotApply("The request does not relate to this project.");
            }

            return base.Authorize(request);
        }
    }
}
