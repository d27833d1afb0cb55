/*
 * Handles a mediator command that starts a named service bus endpoint, following the same sequence
 * as the disable handler. That sequence is the feature toggle, update permission, a log line, then
 * StartEndpoint on the endpoint initializer, whose returned status becomes the response resource.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.NsbEndpoints;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.Management
{
    public class EnableNsbEndpointCommandHandler : IHandleCommand<EnableNsbEndpointCommand, EnableNsbEndpointResponse>
    {
        private readonly IEndpointInitializer endpointInitializer;
        private readonly DynamicEndpointManagementFeatureToggle featureToggle;
        private readonly IAccessChecker<NsbEndpointManagement> accessChecker;
        private readonly ILogger logger;

        public EnableNsbEndpointCommandHandler(IEndpointInitializer endpointInitializer,
            DynamicEndpointManagementFeatureToggle featureToggle,
            IAccessChecker<NsbEndpointManagement> accessChecker,
            ILogger logger)
        {
            this.endpointInitializer = endpointInitializer;
            this.featureToggle = featureToggle;
            this.accessChecker = accessChecker;
            this.logger = logger;
        }
        
        public async Task<EnableNsbEndpointResponse> Handle(EnableNsbEndpointCommand command, CancellationToken cancellationToken)
        {
            // When the toggle is off, an InvalidOperationException is raised before the caller's
            // permissions are checked or any endpoint is started.
            if (!await featureToggle.IsEnabled(cancellationToken))
            {
                throw new System.InvalidOperationException("Dynamic endpoint management is not enabled.");
            }
            
            // Starting an endpoint needs update rights, the same as stopping one.
            accessChecker.AssertCanUpdate(new NsbEndpointManagement());
            
            logger.Information("Enabling endpoint {EndpointName}", command.EndpointName);

            // The cancellation token is passed on, so a cancelled request can abort the start.
            var endpointStatus = await endpointInitializer.StartEndpoint(command.EndpointName, cancellationToken);

            // Only the name and running flag are exposed, and both come from the status
            // StartEndpoint returned.
            var endpointStatusResource = new NsbEndpointStatusResource
            {
                EndpointName = endpointStatus.EndpointName,
                IsRunning = endpointStatus.IsRunning
            };

            return new EnableNsbEndpointResponse(endpointStatusResource);
        }
    }
}
