/*
 * Permission to view a project's variables, optionally scoped to one project and one environment,
 * where a blank scope matches any. Out-of-scope requests return DoesNotApply with a reason so
 * later permissions can decide, and in-scope ones fall through to the base Permission class.
 */
namespace Octopus.Core.Model.Security
{
    [PermissionInfo(
        Noun = "Variables - View", 
        Verb = "View variables",
        Description = "Users can view the variables for a project.",
        UseWhen = "You want to control whether a group can view variables, which may contain sensitive information like connection strings or API keys.")]
    public class VariablesViewPermission : Permission, IRegardingProject, IRegardingEnvironment
    {
        public string ProjectId { get; set; }

        public string EnvironmentId { get; set; }

        protected override PermissionEvaluationResult Authorize(AuthorizationRequest request)
        {
            // Project scope is tested before environment scope.
            if (!string.IsNullOrWhiteSpace(ProjectId) && !request.IsRegarding(ProjectId))
                return PermissionEvaluationResult.DoesNotApply("The request does not relate to this project.");

            if (!string.IsNullOrWhiteSpace(EnvironmentId) && !request.IsRegarding(EnvironmentId))
                return PermissionEvaluationResult.DoesNotApply("The request does not relate to this environment.");

            return base.Authorize(request);
        }
    }
}
