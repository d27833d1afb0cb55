/*
 * Health check that always reports the embedded gRPC server healthy without probing anything.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace CalvaDor.Web.Grpc
{
    public class GrpcHealthCheck : IHealthCheck
    {
        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context,
            CancellationToken cancellationToken = default)
        {
            // Awaiting a completed task keeps the method async with no real asynchronous work.
            await Task.CompletedTask;
            return HealthCheckResult.Healthy("Embedded gRPC server is healthy");
        }
    }
}
