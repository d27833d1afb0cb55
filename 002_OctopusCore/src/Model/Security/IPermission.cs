/*
 * A permission judges an AuthorizationRequest and returns a PermissionEvaluationResult.
 */
namespace Octopus.Core.Model.Security
{
    public interface IPermission
    {
        PermissionEvaluationResult Evaluate(AuthorizationRequest request);
    }
}
