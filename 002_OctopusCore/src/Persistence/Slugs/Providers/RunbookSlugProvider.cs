/*
 * Makes runbook slugs, either for a new name within a project or for a stored runbook that has
 * none. GetSlug picks its uniqueness check by reference type. A Git project reference loads the
 * runbooks at that GitRef and checks them in memory. Any other reference queries the document
 * store for runbooks in the same space and project. SetSlug fills in an empty slug on a database
 * runbook by checking it against the store, and it rejects Git runbook ids.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Persistence.Slugs.Providers
{
    public class RunbookSlugProvider : IRunbookSlugProvider, IDocumentSlugProvider<Runbook>
    {
        readonly IDocumentStore<Runbook, RunbookIdentifier> documentStore;
        readonly IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> gitDocumentQuery;

        public RunbookSlugProvider(IDocumentStore<Runbook, RunbookIdentifier> documentStore,
            IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> gitDocumentQuery)
        {
            // The store is wrapped once here, and every query in this class goes through the
            // wrapped store.
            this.documentStore = documentStore.AsSystemRunner();
            this.gitDocumentQuery = gitDocumentQuery;
        }

        public async Task<string> GetSlug(ProjectReference projectReference, string runbookName,
            CancellationToken cancellationToken)
        {
            switch (projectReference)
            {
                case GitProjectReference gitProjectReference:
                {
                    var gitRunbooks =
                        await gitDocumentQuery.QueryAsync(gitProjectReference.Id, gitProjectReference.GitRef,
                            cancellationToken);
                    // Only the Git branch passes 50 as a third argument to the generator; the
                    // database branch leaves it out.
                    return SlugGenerator.GenerateSlug(runbookName, slug => gitRunbooks.Any(d => d.Slug == slug),
                        50);
                }
                default:
                    // The ids are copied into locals first, so the query predicate compares plain
                    // values.
                    var spaceId = projectReference.SpaceId;
                    var projectId = projectReference.Id;
                    return SlugGenerator.GenerateSlug(runbookName,
                        slug => documentStore.Query().Any(d =>
                            d.SpaceId == spaceId && d.ProjectId == projectId &&
                            d.Slug == slug));
            }
        }

        /// <summary>
        /// This only looks at the runbook's own slug, not at steps.
        /// </summary>
        public bool ShouldSetSlug(Runbook document) => string.IsNullOrEmpty(document.Slug);

        public async Task SetSlug(Runbook runbook, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // An existing slug is never replaced, even if SetSlug is called without first asking
            // ShouldSetSlug.
            if (!string.IsNullOrEmpty(runbook.Slug))
            {
                return;
            }

            // A Git runbook has no store query to check uniqueness against, so the automatic path
            // throws for it.
            if (runbook.Id is RunbookGitId)
            {
                throw new InvalidOperationException("Cannot set slug automatically for Git Runbook");
            }

            // The runbook's own id is excluded so it cannot clash with itself. Unlike GetSlug,
            // this query is not limited to one space or project.
            var runbookSlug = SlugGenerator.GenerateSlug(runbook.Name,
                slug => documentStore.Query().Any(d => d.Id != runbook.Id && d.Slug == slug));

            runbook.ChangeSlug(runbookSlug);
        }
    }
}
