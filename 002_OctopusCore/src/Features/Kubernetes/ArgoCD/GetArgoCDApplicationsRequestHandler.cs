/*
 * Answers a paged request for the Argo CD applications of one gateway, with optional filters and
 * counts. It first counts every application for the gateway through the document store. It then
 * builds a raw SQL query for that gateway's applications, which can keep only those carrying a
 * prefixed annotation key. LINQ filters on project, environment, tenant and partial name are
 * layered on top, and the results are ordered by name and paged. All space Git credentials are
 * loaded into a selector that is used when mapping each application to a resource.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD.Sql;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class GetArgoCDApplicationsRequestHandler : IHandleRequest<GetArgoCDApplicationsRequest, GetArgoCDApplicationsResponse>
    {
        private readonly IQueryExecutorProvider queryExecutorProvider;
        private readonly IReadOnlyDocumentStore<ArgoCDApplication, CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD.ArgoCDApplicationId> applicationDocumentStore;
        private readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;
        private readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;

        public GetArgoCDApplicationsRequestHandler(
            IQueryExecutorProvider queryExecutorProvider,
            IReadOnlyDocumentStore<ArgoCDApplication, CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD.ArgoCDApplicationId> applicationDocumentStore,
            IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore,
            SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory
            )
        {
            this.queryExecutorProvider = queryExecutorProvider;
            this.applicationDocumentStore = applicationDocumentStore;
            this.gitCredentialStore = gitCredentialStore;
            this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
        }

        public async Task<GetArgoCDApplicationsResponse> Handle(GetArgoCDApplicationsRequest request, CancellationToken cancellationToken)
        {
            // Skip and take come from the request, with 0 and 30 passed as the defaults.
            var (skip, take) = request.GetPaginationValues(0, 30);

            // This unfiltered gateway count is returned as the overall total and compared with the
            // filtered total below.
            var gatewayFilteredCount = await applicationDocumentStore
                .Query()
                .Where(app => app.ArgoCDGatewayId == request.ArgoCDGatewayId)
                .CountAsync(cancellationToken);

            var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
            var query = new StringBuilder();
            // The {0} and {1} placeholders are filled from the FormattableString arguments below,
            // so their order must match.
            query.Append(@"SELECT app.* FROM [dbo].[ArgoCDApplication] app WHERE app.[ArgoCDGatewayId] = {0}");

            // A null value behaves like false, so the annotation filter is added only when the
            // request sets it to true.
            if (request.HideUnannotated == true)
                query.Append(" AND EXISTS(SELECT TOP 1 [key] FROM OPENJSON(app.[Annotations]) WHERE [key] LIKE {1})");

            // The LIKE pattern matches any annotation key that starts with the prefix; it is
            // passed as {1} even when that clause is absent.
            var sql = FormattableStringFactory.Create(query.ToString(), request.ArgoCDGatewayId, "argo.octopus.com/%");

            // An empty id array turns that filter off. An application passes if at least one of
            // its sources meets all the non-empty filters together; for example, with ProjectIds
            // [P1] and no environment or tenant ids, any source in P1 qualifies.
            var queryableApps = queryExecutor
                .QueryFromSql<ArgoCDApplication>(sql)
                .Where(a => a.ApplicationSources.Any(s => (request.ProjectIds.Length == 0 || request.ProjectIds.Contains(s.ProjectId))
                    && (request.EnvironmentIds.Length == 0 || request.EnvironmentIds.Contains(s.EnvironmentId))
                    && (request.TenantIds.Length == 0 || request.TenantIds.Contains(s.TenantId))))
                .Select(app => app);

            var filteredApps = queryableApps
                .FilterByPartialName(request.PartialName)
                .OrderBy(app => app.Name);

            var applicationsWithCounts = await filteredApps.ToListWithCountAsync(skip, take, cancellationToken);

            var allCredentials = await gitCredentialStore.Query().ToListAsync(cancellationToken);
            var gitCredentialSelector = gitCredentialSelectorFactory(allCredentials);

            var resources = applicationsWithCounts.items.Select(app => app.ToArgoCDApplicationResource(gitCredentialSelector)).ToArray();
            // The filtered total is reported only when the filters removed something: with 10
            // gateway apps and 4 matching it is 4, and with all 10 matching it is null.
            var filteredTotalResults = applicationsWithCounts.totalResults >= gatewayFilteredCount ? default(int?) : applicationsWithCounts.totalResults;

            return new GetArgoCDApplicationsResponse(resources, gatewayFilteredCount, filteredTotalResults);
        }
    }
}
