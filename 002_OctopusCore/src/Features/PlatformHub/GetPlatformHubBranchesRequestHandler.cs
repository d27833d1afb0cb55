/*
 * Returns a paged, name-filtered list of branches from the Platform Hub Git repository. Handle
 * first runs the process-templates license check, then loads the stored Git persistence settings
 * and throws InvalidOperationException when they have no URL. It then gets or creates a repository
 * for those settings, lists its branches, filters them by the request's search text and pages the
 * matches. Each branch on the page is marked protected or not against the same settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Git;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Features.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Git;

namespace Octopus.Core.Features.PlatformHub;

public class GetPlatformHubBranchesRequestHandler : IHandleRequest<GetPlatformHubBranchesRequest, PaginatedCollection<GitBranchResource>>
{
    readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
    readonly IGitRepositoryFactory repositoryFactory;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetPlatformHubBranchesRequestHandler(IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
        IGitRepositoryFactory repositoryFactory,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
        this.repositoryFactory = repositoryFactory;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<PaginatedCollection<GitBranchResource>> Handle(GetPlatformHubBranchesRequest request, CancellationToken cancellationToken)
    {
        processTemplatesLicenseChecker.CheckProcessTemplates();
        var gitPersistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
        // A null or empty URL means no connection has been saved, so the repository factory is
        // never called with blank settings.
        if (string.IsNullOrEmpty(gitPersistenceSettings.Url))
        {
            throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");
        }

        // Every match is materialized first so the total count covers all matches, not only the
        // returned page.
        var matchingBranches = (await (await repositoryFactory.GetOrCreate(gitPersistenceSettings, cancellationToken))
            .ListBranches(cancellationToken))
            .GetMatches(request.SearchByName)
            .ToArray();

        // Zero and thirty are passed as the fallback skip and take; with skip 30 and take 30 over
        // 75 matches, matches 31 to 60 are returned with a total of 75.
        var (skip, take) = request.GetPaginationValues(0, 30);
        var totalCount = matchingBranches.Length;

        // The page size reported is take, not the number of items actually on the page.
        return (from branch in matchingBranches.Skip(skip).Take(take)
            select new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName(), branch.IsProtectedBranch(gitPersistenceSettings))).ToPaginatedCollection(
            take, totalCount);
    }
}
