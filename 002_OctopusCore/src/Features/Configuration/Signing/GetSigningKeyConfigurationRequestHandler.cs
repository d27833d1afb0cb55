/*
 * Returns the signing key configuration only after checking that the caller may view it. The
 * configuration is read synchronously from its store and passed to the access checker, and only
 * then mapped to a resource for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.Signing.MessageContracts;
using Octopus.Core.Features.Signing.Mapping;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Signing
{
    public class GetSigningKeyConfigurationRequestHandler : IHandleRequest<GetSigningKeyConfigurationRequest, GetSigningKeyConfigurationResponse>
    {
        readonly ISigningKeyConfigurationStore signingKeyConfigurationStore;
        readonly IAccessChecker<Octopus.Core.Model.Signing.SigningKeyConfiguration> accessChecker;

        public GetSigningKeyConfigurationRequestHandler(ISigningKeyConfigurationStore signingKeyConfigurationStore, IAccessChecker<Model.Signing.SigningKeyConfiguration> accessChecker)
        {
            this.signingKeyConfigurationStore = signingKeyConfigurationStore;
            this.accessChecker = accessChecker;
        }

        public async Task<GetSigningKeyConfigurationResponse> Handle(GetSigningKeyConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The store's Get call is synchronous; awaiting an already completed task lets the
            // method keep its async signature with no real asynchronous work.
            await Task.CompletedTask;
            var model = signingKeyConfigurationStore.Get();

            // Runs before mapping, so if the check throws, no resource is built or returned.
            accessChecker.AssertCanView(model);
            return new GetSigningKeyConfigurationResponse(model.ToSigningKeyConfigurationResource());
        }
    }
}
