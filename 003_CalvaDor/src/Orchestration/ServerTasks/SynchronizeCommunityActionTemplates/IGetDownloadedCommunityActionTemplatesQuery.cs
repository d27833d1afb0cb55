/*
 * Loads in one call a list of spaces named allSpaces and the downloaded community action
 * templates, returning both as read-only lists.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates;

public interface IGetDownloadedCommunityActionTemplatesQuery
{
    Task<(IReadOnlyList<Space> allSpaces, IReadOnlyList<CommunityActionTemplate> templates)> Execute(CancellationToken cancellationToken);
}
