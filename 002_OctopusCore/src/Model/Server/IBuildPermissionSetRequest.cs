/*
 * Builds a restricted permission set request from projected teams.
 */
namespace Octopus.Core.Model.Server
{
    public interface IBuildPermissionSetRequest
    {
        IRestrictedPermissionSetRequest BuildProjectedTeams();
    }
}
