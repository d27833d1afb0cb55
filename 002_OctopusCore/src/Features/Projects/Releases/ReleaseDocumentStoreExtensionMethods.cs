/*
 * Adds a project-scoped lookup to the release document store that returns every release whose
 * ProjectId matches.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases;

public static class ReleaseDocumentStoreExtensionMethods
{
    public static IReadOnlyCollection<Release> GetByProjectId(this IDocumentStore<Release, ReleaseId> documentStore, ProjectId projectId)
    {
        // ToList runs the query at once and hands back a materialized list, which is empty when no
        // release matches.
        return documentStore.Query().Where(r => r.ProjectId == projectId).ToList();
    }
}
