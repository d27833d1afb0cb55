/*
 * Extends the slug setter for runbooks with a call that returns a slug for a project reference and
 * a runbook name.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public interface IRunbookSlugSetter : IDocumentSlugSetter<Runbook, RunbookIdentifier>
    {
        Task<string> GetSlug(ProjectReference projectReference, string runbookName, CancellationToken cancellationToken);
    }
}
