/*
 * Initializes a Git schema, given whether the project is new, and reports through an IResult
 * whether it is initialized.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;

namespace Octopus.Core.Git.Schema
{
    public interface IGitSchemaInitializer
    {
        Task Initialize(bool newProject, CancellationToken cancellationToken);
        Task<IResult> IsInitialized(CancellationToken cancellationToken);
    }
}
