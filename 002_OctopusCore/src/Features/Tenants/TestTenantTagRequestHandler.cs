/*
 * Answers a tenant tag test request by passing its tenant ids and tags, along with the query
 * executor, to TenantTagMatcher and wrapping the matcher's result in a TestTenantTagResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Tenants;

public class TestTenantTagRequestHandler : IHandleRequest<TestTenantTagRequest, TestTenantTagResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly TenantTagMatcher tenantTagMatcher;

    public TestTenantTagRequestHandler(IOctopusQueryExecutor queryExecutor, TenantTagMatcher tenantTagMatcher)
    {
        this.queryExecutor = queryExecutor;
        this.tenantTagMatcher = tenantTagMatcher;
    }

    public async Task<TestTenantTagResponse> Handle(TestTenantTagRequest request, CancellationToken cancellationToken)
    {
        // The matcher call is synchronous, so awaiting an already completed task only lets the
        // method fit the async handler signature.
        await Task.CompletedTask;
        return new TestTenantTagResponse(tenantTagMatcher.MatchTenantsWithTags(request.TenantIds, request.Tags, queryExecutor));
    }
}
