/*
 * Returns a paged, name-filtered list of tags from the Platform Hub Git repository. After the
 * process-templates license check it reads the stored Git persistence settings and throws when
 * their URL is empty. It then gets or creates the repository, lists its tags, filters them by the
 * request's search text and pages the matches. Each tag on the requested page becomes a resource
 * with its short and canonical names.
 */
using System;
using System.Linq;
using Octopus.Core.Features.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using CalvaDor.Extensibility.Mediator;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Git;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Git;

namespace Octopus.Core.Features.PlatformHub;

public class GetPlatformHubTagsRequestHandler : IHandleRequest<GetPlatformHubTagsRequest, PaginatedCollection<GitTagResource>>
{
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubTagsRequestHandler(IGitRepositoryFactory gitRepositoryFactory,
        IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PaginatedCollection<GitTagResource>> Handle(GetPlatformHubTagsRequest request, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        var connectionSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);

        if (string.IsNullOrEmpty(connectionSettings.Url))
        {
            throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");
        }

        // The matches are turned into an array so their full count is known before paging.
        var matchingTags = (await (await gitRepositoryFactory.GetOrCreate(connectionSettings, cancellationToken))
            .ListTags(CancellationToken.None))
            .GetMatches(request.SearchByName)
            .ToArray();

        // With the fallbacks of skip 0 and take 30, a search matching 45 tags returns the first 30
        // and a total of 45.
        var (skip, take) = request.GetPaginationValues(0, 30);
        var totalCount = matchingTags.Length;

        // Unlike branches, tags carry no protected flag.
        return (from tag in matchingTags.Skip(skip).Take(take)
            select new GitTagResource(tag.ToShortName(), tag.ToCanonicalName())).ToPaginatedCollection(take, totalCount);
    }
}
