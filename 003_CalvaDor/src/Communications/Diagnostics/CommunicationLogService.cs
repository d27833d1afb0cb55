/*
 * Answers the node-to-node log request by reading the receiving node's Halibut log store for the
 * given endpoint and mapping the entries to ActivityLogElements.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Resources;
using Serilog;

namespace CalvaDor.Communications.Diagnostics;

public class CommunicationLogService : IAsyncCommunicationLogService
{
    private readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
    private readonly ILogger logger;

    public CommunicationLogService(
        ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
        ILogger logger)
    {
        this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
        this.logger = logger;
    }

    public async Task<List<ActivityLogElement>> GetLogsForEndpointAsync(string endpointUri, string endpointThumbprint, CancellationToken cancellationToken)
    {
        // The work runs inside a system-scoped unit of work. Its executor supplies the
        // IHalibutRuntime and token to the lambda, and the method name labels the execution.
        return await unitOfWorkExecutorProvider.GetExecutor().Execute(
            async (IHalibutRuntime halibut, CancellationToken ct) =>
            {
                // This keeps the lambda async even though all its work is synchronous.
                await Task.CompletedTask;

                // This is the same BaseUri lookup as the factory's local fallback, so both sides
                // find logs under the same key.
                var serviceEndpoint = new ServiceEndPoint(endpointUri, endpointThumbprint, halibut.TimeoutsAndLimits);
                var halibutLogs = halibut.Logs.ForEndpoint(serviceEndpoint.BaseUri).GetLogs();
                var logs = TentacleLogMapper.MapTentacleLogs(halibutLogs);

                logger.Verbose("Retrieved {LogCount} logs for endpoint {EndpointUri}", logs.Count, endpointUri);
                return logs;
            },
            cancellationToken,
            nameof(GetLogsForEndpointAsync));
    }
}
