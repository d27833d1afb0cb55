using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

/// <summary>
/// Lists tracked applications one page at a time, each paired with the git credential that matches
/// it.
/// </summary>
public class ListArgoCDApplicationsRequestHandler : IHandleRequest<ListArgoCDApplicationsRequest, ListArgoCDApplicationsResponse>
{
    readonly IQueryExecutorProvider queryExecutorProvider;
    readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore;
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;
    readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;

    public ListArgoCDApplicationsRequestHandler(
        IQueryExecutorProvider queryExecutorProvider,
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationDocumentStore,
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore,
        SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory)
    {
        this.queryExecutorProvider = queryExecutorProvider;
        this.applicationDocumentStore = applicationDocumentStore;
        this.gitCredentialStore = gitCredentialStore;
        this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
    }

    public async Task<ListArgoCDApplicationsResponse> Handle(ListArgoCDApplicationsRequest request, CancellationToken cancellationToken)
    {
        // Paging needs its own executor, which is obtained before the query runs.
        var executor = await queryExecutorProvider.GetExecutor(cancellationToken);
        var apps = await applicationDocumentStore.Query()
            .FilterByName(request.Name)
            .FilterByPartialName(request.PartialName)
            .FilterByArgoCDInstances(request.ArgoCDInstances ?? Array.Empty<ArgoCDGatewayId>())
            .Paged(
                executor,
                request.Skip,
                request.Take,
                cancellationToken
            );
        // Every git credential is loaded without filtering, so that one selector can match
        // credentials for all applications on the page.
        var gitCredentials = await gitCredentialStore.Query().ToListAsync(cancellationToken);
        var gitCredentialSelector = gitCredentialSelectorFactory(gitCredentials);
        return new ListArgoCDApplicationsResponse(
            apps.Results.Select(app => app.ToArgoCDApplicationResource(gitCredentialSelector)).ToList(),
            apps.Total
        );
    }
}
