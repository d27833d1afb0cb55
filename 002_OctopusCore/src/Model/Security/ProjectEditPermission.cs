/*
 * Permission to edit project settings, optionally limited to one project id.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Project - Edit",
        Verb = "Edit project",
        Description = "Users can edit project settings, including adding or editing deployment steps.",
        UseWhen = "You want to prevent a group from accidentally modifying the settings for a project."
    )]
    public class ProjectEditPermission : Permission, IRegardingProject
    {
        public string ProjectId { get; set; }

        /// <summary>
        /// When ProjectId is set, a request that does not cover it, either exactly or through a
        /// wildcard such as "Projects-*", gets DoesNotApply. Otherwise the base class decides.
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
