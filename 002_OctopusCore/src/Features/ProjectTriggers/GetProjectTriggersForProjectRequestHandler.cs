using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Results;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ProjectTriggers
{
    /// <summary>
    /// Lists one project's triggers, filtered by name, action type, category, runbooks and runbook
    /// tags, and may append a built-in feed trigger that is never stored.
    /// </summary>
    class GetProjectTriggersForProjectRequestHandler : IHandleRequest<GetProjectTriggersForProjectRequest, GetProjectTriggersForProjectResponse>
    {
        readonly IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectStore;
        readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore;
        readonly ICreateProjectTriggerResourceFromProjectTrigger resourceCreator;
        readonly IFeedFilterPolyfill feedFilterPolyFill;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        public GetProjectTriggersForProjectRequestHandler(IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectStore, IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore, ICreateProjectTriggerResourceFromProjectTrigger resourceCreator, IFeedFilterPolyfill feedFilterPolyFill, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.projectStore = projectStore;
            this.projectTriggerStore = projectTriggerStore;
            this.resourceCreator = resourceCreator;
            this.feedFilterPolyFill = feedFilterPolyFill;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }
        public async Task<GetProjectTriggersForProjectResponse> Handle(GetProjectTriggersForProjectRequest request, CancellationToken cancellationToken)
        {
            // The project is read first because its id scopes the trigger query and its release
            // settings decide whether the built-in trigger is added.
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            var partialName = request.PartialName;
            var (skip, take) = request.GetPaginationValues();
            var projectTriggerQuery = projectTriggerStore.Query()
                .Where(x => x.ProjectId == project.Id.ToProjectId())
                .FilterByPartialName(partialName)
                .FilterModelsByTriggerActionType(request.TriggerActionType)
                .FilterModelsByTriggerActionCategory(request.TriggerActionCategory);

            List<ProjectTrigger> projectTriggers;
            int total;

            // a Runbook can have multiple tags (but we only look for one at a time).
            // If the Tag on the trigger matches any of the tags on the runbook, then it should have its runbook included.
            if (request.RunbookTags.Length > 0)
            {
                // A requested tag may arrive as a canonical id or as a canonical name; unknown ids
                // are looked up by name so both forms match the same tags.
                var normalizedTagIds = request.RunbookTags
                    .Select(tag => tag.Value.ToTagCanonicalId())
                    .Select(id => canonicalTagNameMapper.TagExists(id)
                        ? id
                        : canonicalTagNameMapper.GetTagIdFromCanonicalTagName(id.Value).ToTagCanonicalId())
                    .ToArray();
                
                // Every trigger for the project is loaded here, unpaged, because the tag match
                // runs in memory and cannot be pushed into the query.
                var allTriggersForProject = await projectTriggerQuery
                    .OrderBy(x => x.Name)
                    .ToListAsync(cancellationToken);

                var triggersMatchingRunbookTag = allTriggersForProject.FilterByRunbookTags(normalizedTagIds);

                var triggersMatchingRunbookIds = Enumerable.Empty<ProjectTrigger>();

                // With no runbooks requested this list stays empty, so only tag matches are
                // returned.
                if (request.Runbooks.Any())
                {
                    // To make the paging easy and have only one return path
                    // We're going to execute 2 queries here and merge 
                    // the results in memory.
                    // We can't use the basic "OR" statement because it causes the DB to scan through
                    // the index and row fetch every row before filtering to only the first page.
                    // By doing tags Union with runbooks (which will dedupe) and re-count we can
                    // successfully page.
                    
                    triggersMatchingRunbookIds = (await projectTriggerQuery
                        .FilterByRunbookIds(request.Runbooks)
                        .OrderBy(x => x.Name)
                        .ToListAsync(cancellationToken));

                }

                // Union keeps the first occurrence and drops a trigger matched by both tag and
                // runbook id, so it is counted once; e.g. 5 tag matches and 3 runbook matches
                // sharing 2 give a total of 6.
                projectTriggers = triggersMatchingRunbookTag.Union(triggersMatchingRunbookIds).ToList();
                // The total is taken before paging so the client still sees the full count of
                // merged matches.
                total = projectTriggers.Count;
                
                // Have to do the paginating last because the tag & runbookid queries need dedupe
                projectTriggers = projectTriggers.Skip(skip)
                    .Take(take)
                    .ToList();
            }
            else
            { 
                (projectTriggers, total) = await projectTriggerQuery
                    .FilterByRunbookIds(request.Runbooks)
                    .OrderBy(x => x.Name)
                    .ToListWithCountAsync(skip, take, cancellationToken);
            }

            // Routes are built from the stored project id, so the paging links point at the
            // project that was actually loaded.
            var apiProjectRoutes = Route.Api.ForSpace(request.SpaceId).ForProject(project.Id.ToProjectId().ToProjectPath());

            // Add a built-in feed trigger so the UI can show it. We only add it if the release creation strategy hasn't been modified away from the defaults,
            // and only if triggers are being requested, since the built-in feed trigger isn't really an action*, so wouldn't show up if someone was requesting
            // triggers for a specific runbook.
            // *) New releases are created before any chance to create a project is run, runbook or otherwise. 
            if (request.TriggerActionCategory == TriggerActionCategory.Deployment
                && project is { AutoCreateRelease: true, ReleaseCreationStrategy: not null }
                && project.ReleaseCreationStrategy.ReleaseCreationPackage is not null
                && project.ReleaseCreationStrategy.ChannelId is not null
               )
            {
                // The trigger is added after paging, so the page it lands on can hold take + 1
                // items; it has a fixed id and is not saved.
                projectTriggers.Add(new ProjectTrigger("built-in-feed".ToProjectTriggerId(), $"Built-in Feed Trigger", project.Id.ToProjectId(), project.SpaceId, new ArcFeedFilter()
                {
                    Packages = new List<DeploymentActionPackage>(1)
                    {
                        project.ReleaseCreationStrategy.ReleaseCreationPackage
                    }
                }, new CreateReleaseAction(project.ReleaseCreationStrategy.ChannelId.ToChannelId()), false, ""));
                // The total counts the built-in trigger too, so it stays consistent with what the
                // list shows.
                ++total;
            }


            // The polyfill runs on the final list, so the built-in trigger is handled the same way
            // as stored ones.
            await feedFilterPolyFill.TryToPolyfill(projectTriggers, cancellationToken);

            // The query values are sent back so that page links repeat the same filters.
            return new GetProjectTriggersForProjectResponse(projectTriggers.Select(resourceCreator.Create).ToPaginatedCollection(apiProjectRoutes.Triggers.Template, skip, take, total, new
            {
                projectId = project.Id,
                partialName,
                triggerActionType = request.TriggerActionType,
                triggerActionCategory = request.TriggerActionCategory,
                runbooks = request.Runbooks,
                runbookTags = request.RunbookTags
            }));
        }
    }
}
