/*
 * Lists one page of ArgoCD applications on a gateway. It first counts all the gateway's
 * applications. It then runs raw SQL over the ArgoCDApplication table, narrows the results in LINQ
 * by project, environment, tenant and partial name, orders them by name and pages them. All stored
 * Git credentials are loaded into one selector, which maps each application to a resource.
 */
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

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
        var (skip, take) = request.GetPaginationValues(0, 30);

        // Every application on the gateway, ignoring the other filters: the unfiltered total.
        var gatewayTotal = await applicationDocumentStore.Query()
            .Where(app => app.ArgoCDGatewayId == request.ArgoCDGatewayId)
            .CountAsync(cancellationToken);

        // Values are bound as parameters: {0} and {1} are placeholders, not text concatenation.
        // Hiding unannotated applications keeps those with an annotation key under "argo.octopus.com/".
        var executor = await queryExecutorProvider.GetAsync(cancellationToken);
        // The EXISTS clause is appended only when HideUnannotated is set; otherwise the second
        // argument is still passed but no placeholder uses it. OPENJSON lists the keys of the
        // Annotations JSON.
        var sql = "SELECT app.* FROM [dbo].[ArgoCDApplication] app WHERE app.[ArgoCDGatewayId] = {0}"
                  + (request.HideUnannotated ? " AND EXISTS(SELECT TOP 1 [key] FROM OPENJSON(app.[Annotations]) WHERE [key] LIKE {1})" : "");
        // A single source must satisfy all three id filters at once, and an empty id array accepts
        // any value. For example, ProjectIds [P1] with EnvironmentIds [E1] matches only if one
        // source has both P1 and E1, not P1 on one source and E1 on another. Applications with no
        // sources are never returned. The result holds the page in data and a filteredCount; with
        // gatewayTotal 40, a filteredCount of 12 is reported, but 40 gives null.
        var apps = await executor.QueryFromSql<ArgoCDApplication>(FormattableStringFactory.Create(sql, request.ArgoCDGatewayId, "argo.octopus.com/%"))
            .Where(a => a.ApplicationSources.Any(s => (request.ProjectIds.Length == 0 || request.ProjectIds.Contains(s.ProjectId))
                && (request.EnvironmentIds.Length == 0 || request.EnvironmentIds.Contains(s.EnvironmentId))
                && (request.TenantIds.Length == 0 || request.TenantIds.Contains(s.TenantId))))
            .FilterByPartialName(request.PartialName)
            .OrderBy(app => app.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);
        // Every credential is loaded regardless of page size, and the one selector built from them
        // is shared by every application mapped below.
        var gitCredentials = await gitCredentialStore.Query().ToListAsync(cancellationToken);
        var gitCredentialSelector = gitCredentialSelectorFactory(gitCredentials);
        // The filtered total is given only when the filters removed something.
        return new ListArgoCDApplicationsResponse(
            apps.data.Select(app => app.ToArgoCDApplicationResource(gitCredentialSelector)).ToArray(),
            gatewayTotal,
            apps.filteredCount >= gatewayTotal ? null : apps.filteredCount
        );
    }
}
