/*
 * Declares an async connection test against Git persistence settings, returning a result object.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Git
{
    public interface IGitConnectionTester
    {
        Task<ConnectionTestResult> TestConnection(GitPersistenceSettings settings, CancellationToken cancellationToken);
    }
}
