/*
 * Extension methods on the read-only project document store that find projects by id, name, slug,
 * a list of names or project group ids, and that summarise the stored projects. ByIdOrName and
 * ByIdOrSlug each try one lookup and then a fallback, and throw an EntityNotFoundException
 * carrying the searched value when both miss. The other lookups return null or an empty result
 * instead of throwing. Some queries run synchronously, and the async ones take the caller's
 * cancellation token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using System.Threading;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public static class ProjectDocumentStoreExtensionMethods
{
    /// <summary>
    /// The name is tried first, and the value is treated as a document id only when no project has
    /// that name. So a value that is one project's name and another project's id resolves to the
    /// named project.
    /// </summary>
    public static async Task<Project> ByIdOrName(this IReadOnlyDocumentStore<Project, string> documentStore, string projectIdOrName, CancellationToken cancellationToken)
    {
        return ByNameOrNull(documentStore, projectIdOrName) ??
               await documentStore.GetOrNullAsync(projectIdOrName, cancellationToken) ??
               throw new EntityNotFoundException().WithEntityType<Project>().WithData("IdOrName", projectIdOrName);
    }

    /// <summary>
    /// The order is the reverse of ByIdOrName: the id lookup runs first, and the slug query runs
    /// only when no document has that id.
    /// </summary>
    public static async Task<Project> ByIdOrSlug(this IReadOnlyDocumentStore<Project, string> documentStore, string idOrSlug, CancellationToken cancellationToken)
    {
        return await documentStore.GetOrNullAsync(idOrSlug, cancellationToken) ??
               await BySlugOrNull(documentStore, idOrSlug, cancellationToken) ??
               throw new EntityNotFoundException().WithEntityType<Project>().WithData("IdOrSlug", idOrSlug);
    }

    /// <summary>
    /// Returns the first project whose name equals the value, or null when none does; unlike the
    /// slug lookup, this runs synchronously.
    /// </summary>
    public static Project ByNameOrNull(this IReadOnlyDocumentStore<Project, string> documentStore, string name)
    {
        return documentStore.Query()
                            .FirstOrDefault(p => p.Name == name);
    }

    public static async Task<Project> BySlugOrNull(this IReadOnlyDocumentStore<Project, string> documentStore, string slug, CancellationToken cancellationToken)
    {
        return await documentStore.Query()
                                  .Where(p => p.Slug == slug)
                                  .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every project whose name is in the collection; an empty collection yields an empty
    /// array.
    /// </summary>
    public static async Task<IReadOnlyList<Project>> ByNames(this IReadOnlyDocumentStore<Project, string> documentStore, IReadOnlyCollection<string> names, CancellationToken cancellationToken)
    {
        return await documentStore.Query()
                            .Where(p => names.Contains(p.Name))
                            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Reduces the groups to their ids and delegates to ForProjectGroups.
    /// </summary>
    public static IReadOnlyList<Project> For(this IReadOnlyDocumentStore<Project, string> documentStore, IReadOnlyCollection<ProjectGroup> projectGroups)
    {
        return documentStore.ForProjectGroups(projectGroups.Select(p => p.Id).ToArray());
    }

    public static IReadOnlyList<Project> ForProjectGroups(this IReadOnlyDocumentStore<Project, string> documentStore, IReadOnlyCollection<string> projectGroupIds)
    {
        return documentStore.Query()
                            .Where(p => projectGroupIds.Contains(p.ProjectGroupId))
                            .ToArray();
    }

    /// <summary>
    /// True when at least one project is not disabled; false when the store holds no projects.
    /// </summary>
    public static bool AreAnyActive(this IReadOnlyDocumentStore<Project, string> documentStore)
    {
        return documentStore.Query().Any(p => !p.IsDisabled);
    }

    /// <summary>
    /// Only the id and name are selected, and the list is materialised first, so each id's
    /// conversion to ProjectId runs in memory.
    /// </summary>
    public static Dictionary<ProjectId, string> IdNameMap(this IReadOnlyDocumentStore<Project, string> documentStore)
    {
        return documentStore.Query()
                            .Select(p => new {p.Id, p.Name})
                            .ToList()
                            .ToDictionary(p => p.Id.ToProjectId(), p => p.Name);
    }
}
