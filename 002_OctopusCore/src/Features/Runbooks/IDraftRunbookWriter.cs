/*
 * Declares an async write of draft runbooks, each paired with its process, into a project at a
 * given GitRef.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks;

public interface IDraftRunbookWriter
{
    Task WriteDraftRunbooks(Project project, GitRef gitRef, IReadOnlyList<RunbookWithProcess> runbooks, CancellationToken cancellationToken);
}
