/*
 * One rule in a project's Git compatibility check. It receives the project and the compatibility
 * response, and returns only completion.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence.Git.Compatibility;

public interface IProjectVersionControlCompatibilityRule
{
    Task CheckCompatibility(
        Project project,
        GetProjectGitCompatibilityResponse compatibilityResponse,
        CancellationToken cancellationToken
    );
}
