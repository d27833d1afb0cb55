/*
 * Answers a mediator request for the status of one named service bus endpoint. It needs the
 * feature toggle on and view permission, then reads the status from the endpoint initializer and
 * returns it as a resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace Octopus.Core.Infrastructure.ServiceBus.Management
{
    public class GetNsbEndpointStatusByNameRequestHandler : IHandleRequest<GetNsbEndpointStatusByNameRequest, GetNsbEndpointStatusByNameResponse>
    {
        private readonly IEndpointInitializer endpointInitializer;
        private readonly DynamicEndpointManagementFeatureToggle featureToggle;
        private readonly IAccessChecker<NsbEndpointManagement> accessChecker;

        public GetNsbEndpointStatusByNameRequestHandler(IEndpointInitializer endpointInitializer,
            DynamicEndpointManagementFeatureToggle featureToggle,
            IAccessChecker<NsbEndpointManagement> accessChecker)
        {
            this.endpointInitializer = endpointInitializer;
            this.featureToggle = featureToggle;
            this.accessChecker = accessChecker;
        }

        public async Task<GetNsbEndpointStatusByNameResponse> Handle(GetNsbEndpointStatusByNameRequest request, CancellationToken cancellationToken)
        {
            // When the toggle is off, an InvalidOperationException is raised before the view check
            // or any status read.
            if (!await featureToggle.IsEnabled(cancellationToken))
            {
                throw new System.InvalidOperationException("Dynamic endpoint management is not enabled.");
            }
            
            // Reading status needs only view rights, unlike enable and disable, which need update
            // rights.
            accessChecker.AssertCanView(new NsbEndpointManagement());
            
            // GetEndpointStatus is synchronous and takes no cancellation token, so the token is
            // only honoured by the toggle check.
            var endpointStatus = endpointInitializer.GetEndpointStatus(request.EndpointName);
            var endpointStatusResource = new NsbEndpointStatusResource
            {
                EndpointName = endpointStatus.EndpointName,
                IsRunning = endpointStatus.IsRunning
            };
            
            // Task.FromResult wraps the already computed response to fit the async signature.
            return await Task.FromResult(new GetNsbEndpointStatusByNameResponse(endpointStatusResource));
        }
    }
}
