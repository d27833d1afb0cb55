/*
 * Permission to edit a project's variables, optionally limited to one project and/or one
 * environment. An empty or whitespace id leaves that scope open.
 */
using Octopus.Shared;
using Octopus.Shared.Security;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Variables - Edit",
        Verb = "Edit variables",
        Description = "Users can edit the variables for a project.",
        UseWhen = "You want to protect a group from making accidental changes to variables."
    )]
    public class VariablesEditPermission : Permission, IRegardingProject, IRegardingEnvironment
    {
        public string ProjectId { get; set; }
        public string EnvironmentId { get; set; }

        /// <summary>
        /// The project scope is checked first, then the environment scope. Either one that is set
        /// but not covered by the request gives DoesNotApply, and only a request that passes both
        /// reaches the base class.
        /// </summary>
        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            if (!string.IsNullOrWhiteSpace(ProjectId))
            {
                if (!request.IsRegarding(ProjectId))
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
