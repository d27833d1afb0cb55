/*
 * Produces the Git compatibility response for a given project, asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence.Git.Compatibility;

public interface IVersionControlCompatibilityChecker
{
    Task<GetProjectGitCompatibilityResponse> GetProjectCompatibilityResponse(Project project, CancellationToken cancellationToken);
}
