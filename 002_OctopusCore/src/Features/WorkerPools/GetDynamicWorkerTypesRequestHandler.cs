/*
 * Answers a mediator request for dynamic worker types by asking the injected dynamic worker type
 * service and wrapping its result in a response resource. Any exception from the service is logged
 * as a warning and rethrown as a new exception that keeps the original as its inner exception, so
 * callers always see a message starting with the same text.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Serilog;

namespace Octopus.Core.Features.WorkerPools
{
    public class GetDynamicWorkerTypesRequestHandler : IHandleRequest<GetDynamicWorkerTypesRequest, GetDynamicWorkerTypesResponse>
    {
        readonly ILogger logger;
        readonly IDynamicWorkerTypeService dynamicWorkerTypeService;

        public GetDynamicWorkerTypesRequestHandler(
            ILogger logger,
            IDynamicWorkerTypeService dynamicWorkerTypeService)
        {
            this.logger = logger;
            this.dynamicWorkerTypeService = dynamicWorkerTypeService;
        }

        /// <summary>
        /// Used both for the log entry and for the rethrown message in each catch block, so log and
        /// error report the same text.
        /// </summary>
        const string UnableToConnectMsg = "Unable to connect to the Dynamic Worker service";

        public async Task<GetDynamicWorkerTypesResponse> Handle(GetDynamicWorkerTypesRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // The service call is awaited inside the initializer, so if it throws, no resource
                // is built and control goes straight to the catch blocks.
                var resource = new WorkerPoolDynamicWorkerTypesResource()
                {
                    WorkerTypes = await this.dynamicWorkerTypeService.GetWorkerTypes(cancellationToken)
                };

                return new GetDynamicWorkerTypesResponse(resource);
            }
            catch (HttpRequestException ex)
            {
                this.logger.Warning(ex, UnableToConnectMsg);
                // HTTP failures get only the fixed message, without the inner exception's text,
                // though the inner exception is still attached.
                throw new Exception(UnableToConnectMsg, ex);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, UnableToConnectMsg);
                // Every other exception, cancellation included, is wrapped with its message
                // appended: a message X becomes "Unable to connect to the Dynamic Worker service:
                // X".
                throw new Exception($"{UnableToConnectMsg}: {ex.Message}", ex);
            }
        }
    }
}
