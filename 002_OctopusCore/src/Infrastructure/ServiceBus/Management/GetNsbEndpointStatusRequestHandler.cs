/*
 * Answers a mediator request for the status of every service bus endpoint the endpoint initializer
 * reports. It applies the same feature toggle and view-permission gate as the single-endpoint
 * request, then maps each status to a resource.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace Octopus.Core.Infrastructure.ServiceBus.Management
{
    public class GetNsbEndpointStatusRequestHandler : IHandleRequest<GetNsbEndpointStatusRequest, GetNsbEndpointStatusResponse>
    {
        private readonly IEndpointInitializer endpointInitializer;
        private readonly DynamicEndpointManagementFeatureToggle featureToggle;
        private readonly IAccessChecker<NsbEndpointManagement> accessChecker;

        public GetNsbEndpointStatusRequestHandler(IEndpointInitializer endpointInitializer,
            DynamicEndpointManagementFeatureToggle featureToggle,
            IAccessChecker<NsbEndpointManagement> accessChecker)
        {
            this.endpointInitializer = endpointInitializer;
            this.featureToggle = featureToggle;
            this.accessChecker = accessChecker;
        }

        public async Task<GetNsbEndpointStatusResponse> Handle(GetNsbEndpointStatusRequest request, CancellationToken cancellationToken)
        {
            if (!await featureToggle.IsEnabled(cancellationToken))
            {
                throw new System.InvalidOperationException("Dynamic endpoint management is not enabled.");
            }
            
            // Only view rights are needed, since nothing is changed.
            accessChecker.AssertCanView(new NsbEndpointManagement());
            
            // ToList builds the response list immediately, one resource per reported status; when
            // no endpoints are reported, the list is empty.
            return await Task.FromResult(new GetNsbEndpointStatusResponse(endpointInitializer.GetAllEndpointStatuses()
                .Select(s => new NsbEndpointStatusResource
                {
                    EndpointName = s.EndpointName,
                    IsRunning = s.IsRunning
                }).ToList()));
        }
    }
}
