/*
 * Loads every space and every stored community step template in a single unit of work and returns
 * both lists as a tuple. Spaces are read through the document store's full-table cache, and
 * templates through a plain query. Neither read applies a filter.
 */
using System.Collections.Generic;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates
{
    public class GetDownloadedCommunityActionTemplatesQuery : IGetDownloadedCommunityActionTemplatesQuery
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public GetDownloadedCommunityActionTemplatesQuery(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<(IReadOnlyList<Space> allSpaces, IReadOnlyList<CommunityActionTemplate> templates)> Execute(CancellationToken cancellationToken)
        {
            // Both stores come from the same unit of work, so the two lists are read in one
            // execution rather than two.
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Space, string>, IReadOnlyDocumentStore<CommunityActionTemplate, string>, (IReadOnlyList<Space>, IReadOnlyList<CommunityActionTemplate>)>(async (spaceDocumentStore, communityActionTemplateDocumentStore, ct) =>
            {
                var spaces = await spaceDocumentStore.WithFullTableCache().Query().ToListAsync(ct);
                var communityActionTemplates = await communityActionTemplateDocumentStore.Query().ToListAsync(ct);

                return (spaces, communityActionTemplates);
            }, cancellationToken, "Execute");
        }
    }
}
