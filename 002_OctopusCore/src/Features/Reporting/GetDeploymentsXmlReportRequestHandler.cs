/*
 * Produces the deployments XML report as a stored blob and returns the blob's id. Handle narrows
 * the history query with the optional request filters, orders it by Created, and passes it
 * unexecuted to DeploymentXmlReportWriter, which runs it while writing. The blob is created before
 * the query runs, and the await using block disposes its stream before the id is returned.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Reporting.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Reporting
{
    public class GetDeploymentsXmlReportRequestHandler
        : IHandleRequest<GetDeploymentsXmlReportRequest, GetDeploymentsXmlReportResponse>
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IBlobRepository blobRepository;

        public GetDeploymentsXmlReportRequestHandler(
            IOctopusQueryExecutor queryExecutor,
            IBlobRepository blobRepository)
        {
            this.queryExecutor = queryExecutor;
            this.blobRepository = blobRepository;
        }

        public async Task<GetDeploymentsXmlReportResponse> Handle(GetDeploymentsXmlReportRequest request,
            CancellationToken cancellationToken)
        {
            // Each filter is skipped when its request value is null, so an empty request exports
            // every row the executor's query yields, in creation order.
            var queryable = queryExecutor.Query<DeploymentHistory>()
                .WithStartTime(request.FromStartTime, request.ToStartTime)
                .WithCompletedTime(request.FromCompletedTime, request.ToCompletedTime)
                .WithProjectId(request.ProjectId)
                .WithEnvironmentId(request.EnvironmentId)
                .OrderBy(d => d.Created);

            var reportWriter = new DeploymentXmlReportWriter(queryable.AsAsyncEnumerable());

            var (streamEntity, blobId) = await blobRepository.Create(cancellationToken);

            await using (streamEntity)
            {
                await reportWriter.WriteTo(streamEntity, cancellationToken);
            }

            return new GetDeploymentsXmlReportResponse(blobId);
        }
    }
}
