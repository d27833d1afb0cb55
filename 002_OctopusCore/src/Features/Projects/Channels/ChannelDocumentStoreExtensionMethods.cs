using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Channels;

public static class ChannelDocumentStoreExtensionMethods
{
    /// <summary>
    /// All channels of one project, read under the store's current query context.
    /// </summary>
    public static async Task<IReadOnlyList<Channel>> GetForProjectAsync(this IReadOnlyDocumentStore<Channel, string> documentStore, ProjectId projectId, CancellationToken cancellationToken)
    {
        return await documentStore.Query().Where(c => c.ProjectId == projectId).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same read, under the caller and space scoping carried by the options.
    /// </summary>
    public static async Task<IReadOnlyList<Channel>> GetForProjectAsync(this IReadOnlyDocumentStore<Channel, string> documentStore, ProjectId projectId, IQueryOptions queryOptions, CancellationToken cancellationToken)
    {
        return await documentStore.WithQueryOptions(queryOptions).GetForProjectAsync(projectId, cancellationToken);
    }

    /// <summary>
    /// The same read as GetForProjectAsync, for synchronous callers.
    /// </summary>
    public static IReadOnlyList<Channel> GetForProject(this IReadOnlyDocumentStore<Channel, string> documentStore, ProjectId projectId)
    {
        return documentStore.GetForProjectAsync(projectId, CancellationToken.None).AsSync();
    }
}
