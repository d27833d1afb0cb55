/*
 * Handles a mediator command that stops a named service bus endpoint. It checks the
 * dynamic-management toggle, then update permission, logs the request, stops the endpoint through
 * the endpoint initializer, and maps the returned status into the response resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.NsbEndpoints;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.Management
{
    public class DisableNsbEndpointCommandHandler : IHandleCommand<DisableNsbEndpointCommand, DisableNsbEndpointResponse>
    {
        private readonly IEndpointInitializer endpointInitializer;
        private readonly DynamicEndpointManagementFeatureToggle featureToggle;
        private readonly IAccessChecker<NsbEndpointManagement> accessChecker;
        private readonly ILogger logger;

        public DisableNsbEndpointCommandHandler(IEndpointInitializer endpointInitializer,
            DynamicEndpointManagementFeatureToggle featureToggle,
            IAccessChecker<NsbEndpointManagement> accessChecker,
            ILogger logger)
        {
            this.endpointInitializer = endpointInitializer;
            this.featureToggle = featureToggle;
            this.accessChecker = accessChecker;
            this.logger = logger;
        }

        public async Task<DisableNsbEndpointResponse> Handle(DisableNsbEndpointCommand command, CancellationToken cancellationToken)
        {
            // The toggle is checked first, so when it is off an InvalidOperationException is
            // raised before any permission check or endpoint change.
            if (!await featureToggle.IsEnabled(cancellationToken))
            {
                throw new System.InvalidOperationException("Dynamic endpoint management is not enabled.");
            }
            
            // The update permission is checked before logging and before the endpoint is stopped.
            accessChecker.AssertCanUpdate(new NsbEndpointManagement());
            
            logger.Information("Disabling endpoint {EndpointName}", command.EndpointName);

            // The response copies the name and running flag from the status StopEndpoint returns,
            // not the name from the command.
            var endpointStatus = await endpointInitializer.StopEndpoint(command.EndpointName, cancellationToken);
            
            var endpointStatusResource = new NsbEndpointStatusResource
            {
                EndpointName = endpointStatus.EndpointName,
                IsRunning = endpointStatus.IsRunning
            };

            return new DisableNsbEndpointResponse(endpointStatusResource);
        }
    }
}
