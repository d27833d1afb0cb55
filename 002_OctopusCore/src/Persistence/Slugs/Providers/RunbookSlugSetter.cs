/*
 * Produces unique runbook slugs. For Git projects, GetSlug loads all runbooks at the project's ref
 * once and tests candidate slugs against that in-memory list. For database projects, each
 * candidate is checked with a store query scoped to the same space and project. SetSlug fills in a
 * missing slug for database runbooks only.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Git;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers;

public class RunbookSlugSetter : IRunbookSlugSetter
{
    private readonly IDocumentStore<Runbook, RunbookIdentifier> documentStore;

    private readonly IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> gitDocumentQuery;

    public RunbookSlugSetter(IDocumentStore<Runbook, RunbookIdentifier> documentStore,
        IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> gitDocumentQuery)
    {
        // Wrapped once, so every store query in this class runs through the system-runner store.
        this.documentStore = documentStore.AsSystemRunner();
        this.gitDocumentQuery = gitDocumentQuery;
    }

    public async Task<string> GetSlug(ProjectReference projectReference, string runbookName,
        CancellationToken cancellationToken)
    {
        if (projectReference is GitProjectReference gitProjectReference)
        {
            var gitRunbooks = await gitDocumentQuery.QueryAsync(gitProjectReference.Id, gitProjectReference.GitRef,
                cancellationToken);
            return SlugGenerator.GenerateSlug(runbookName, slug => gitRunbooks.Any(d => d.Slug == slug), 50);
        }

        var spaceId = projectReference.SpaceId;
        var projectId = projectReference.Id;
        return SlugGenerator.GenerateSlug(runbookName,
            slug => documentStore.Query().Any(d =>
                d.SpaceId == spaceId && d.ProjectId == projectId && d.Slug == slug)
        );
    }

    public async Task SetSlug(Runbook runbook, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // A runbook that already has a non-empty slug is left unchanged, so repeated calls keep
        // the first slug.
        if (!string.IsNullOrEmpty(runbook.Slug))
        {
            return;
        }

        if (runbook.Id is RunbookGitId)
        {
            throw new System.InvalidOperationException("Cannot set slug automatically for Git Runbook");
        }

        // Uniqueness here is checked against all runbooks in the store except this one, with no
        // space or project filter.
        var slug = SlugGenerator.GenerateSlug(runbook.Name,
            slug => documentStore.Query().Any(d => d.Id != runbook.Id && d.Slug == slug)
        );

        runbook.ChangeSlug(slug);
    }
}
