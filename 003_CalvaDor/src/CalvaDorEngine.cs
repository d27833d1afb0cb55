using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Infrastructure.Hosting;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Initialization;
using CalvaDor.Orchestration.TaskQueue;
using CalvaDor.Web;
using Serilog;

namespace CalvaDor
{
    /// <summary>
    /// Brings the server up in order: the node's service mode, the database and its initializers,
    /// the hosted services, the service bus endpoints for that mode, the web and gRPC servers, and
    /// last the task queue and the scheduled jobs. Stop takes them down in the reverse order.
    /// </summary>
    public class CalvaDorEngine : ICalvaDorEngine
    {
        readonly ServiceModeProvider serviceModeProvider;
        readonly IStoreInitializer storeInitializer;
        readonly IEnumerable<IOctopusHostedService> hostedServices;
        readonly IEndpointInitializer endpointInitializer;
        readonly IWebServerInitializer webServerInitializer;
        readonly IGrpcServerInitializer grpcServerInitializer;
        readonly ITaskQueue taskQueue;
        readonly IScheduler scheduler;
        readonly ILogger logger;

        public CalvaDorEngine(
            ServiceModeProvider serviceModeProvider,
            IStoreInitializer storeInitializer,
            IEnumerable<IOctopusHostedService> hostedServices,
            IEndpointInitializer endpointInitializer,
            IWebServerInitializer webServerInitializer,
            IGrpcServerInitializer grpcServerInitializer,
            ITaskQueue taskQueue,
            IScheduler scheduler,
            ILogger logger)
        {
            this.serviceModeProvider = serviceModeProvider;
            this.storeInitializer = storeInitializer;
            this.hostedServices = hostedServices;
            this.endpointInitializer = endpointInitializer;
            this.webServerInitializer = webServerInitializer;
            this.grpcServerInitializer = grpcServerInitializer;
            this.taskQueue = taskQueue;
            this.scheduler = scheduler;
            this.logger = logger.ForContext<CalvaDorEngine>();
        }

        public async Task Start(ServiceMode serviceMode, CancellationToken cancellationToken)
        {
            // With no mode given the provider keeps its own (Full); a given mode may be narrowed by
            // the node's task cap.
            var effectiveServiceMode = serviceMode == ServiceMode.Unknown
                ? serviceModeProvider.CurrentServiceMode
                : await serviceModeProvider.SetServiceMode(serviceMode, cancellationToken);
            logger.Information("Starting in {ServiceMode} service mode", effectiveServiceMode);

            await storeInitializer.Initialize(cancellationToken);

            foreach (var hostedService in hostedServices)
            {
                await hostedService.StartAsync(cancellationToken);
            }

            // Each bus endpoint's scope takes the executions' alternative components (resilient
            // guidance, worker leases, release package locks) over the defaults.
            await endpointInitializer.Start([new ExecutionsV2.AlternativeComponentsModule()], effectiveServiceMode, cancellationToken);

            await webServerInitializer.Start(cancellationToken);
            await grpcServerInitializer.Start(cancellationToken);

            taskQueue.Start();
            scheduler.Start();

            webServerInitializer.Started();
        }

        public void Stop()
        {
            webServerInitializer.Stopping("The server is shutting down.");

            scheduler.Stop();
            taskQueue.CancelRunningTasksInPreparationForShutdown(CancellationToken.None).GetAwaiter().GetResult();
            taskQueue.Stop();

            endpointInitializer.Stop(CancellationToken.None).GetAwaiter().GetResult();

            grpcServerInitializer.Stop(CancellationToken.None).GetAwaiter().GetResult();
            webServerInitializer.Stop();

            foreach (var hostedService in hostedServices.Reverse())
            {
                try
                {
                    hostedService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    // One service that fails to stop does not keep the others running.
                    logger.Warning(ex, "Failed to stop {HostedService}", hostedService.GetType().Name);
                }
            }
        }
    }
}
