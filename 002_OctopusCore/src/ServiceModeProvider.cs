/*
 * Holds this node's service mode in memory, starting at Full, and checks the node's stored task
 * cap on every change.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Clustering;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core
{
    public class ServiceModeProvider
    {
        readonly IRawRelationalStore store;
        readonly IServerNodeName serverNodeNameConfiguration;
        readonly ILogger logger;
        ServiceMode serviceMode;

        public ServiceModeProvider(IRawRelationalStore store, IServerNodeName serverNodeNameConfiguration, ILogger logger)
        {
            this.store = store;
            this.serverNodeNameConfiguration = serverNodeNameConfiguration;
            this.logger = logger;
            this.serviceMode = ServiceMode.Full;
        }

        public ServiceMode CurrentServiceMode => serviceMode;

        /// <summary>
        /// Reads the node record for this server's configured name inside a transaction that only
        /// reads and is disposed on return. The chosen mode is kept only in the field, not saved.
        /// </summary>
        public async Task<ServiceMode> SetServiceMode(ServiceMode mode, CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("ServiceModeProvider", cancellationToken);
            var node = await transaction.LoadAsync<CalvaDorNode, string>(CalvaDorNode.BuildId(serverNodeNameConfiguration.ServerNodeName), cancellationToken);
            // When no node record is stored, the requested mode is accepted as it is.
            if (node == null)
            {
                serviceMode = mode;
                return serviceMode;
            }

            // A task cap of 0 forces Modelling whatever was requested. Asking for Executions with
            // a cap of 0 logs a warning, then the information line, and returns Modelling, so
            // callers should use the returned value.
            if (node.MaxConcurrentTasks == 0)
            {
                if (mode == ServiceMode.Executions)
                {
                    logger.Warning("Service mode Executions with a task cap of 0 will not run any deployments/runbooks until the node is restarted with a task cap above 0");
                }
                serviceMode = ServiceMode.Modelling;
                logger.Information("Setting service mode to Modelling because node task cap is 0");
                return serviceMode;
            }

            serviceMode = mode;
            return serviceMode;
        }
    }
}
