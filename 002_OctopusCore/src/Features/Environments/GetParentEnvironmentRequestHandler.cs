/*
 * Fetches one parent environment by id from its document store and copies its fields into the
 * response. The id is turned back into a typed environment id, the automatic deprovisioning rule
 * is mapped to its resource form, and the description is set through an object initializer instead
 * of the constructor.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using MessageContracts = Octopus.Core.Features.Environments.MessageContracts;

namespace Octopus.Core.Features.Environments
{
    public class GetParentEnvironmentRequestHandler : IHandleRequest<MessageContracts.GetParentEnvironmentRequest, MessageContracts.GetParentEnvironmentResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Environments.ParentDeploymentEnvironment, string> parentEnvironmentStore;

        public GetParentEnvironmentRequestHandler(IReadOnlyDocumentStore<Model.Environments.ParentDeploymentEnvironment, string> parentEnvironmentStore)
        {
            this.parentEnvironmentStore = parentEnvironmentStore;
        }
        
        public async Task<MessageContracts.GetParentEnvironmentResponse> Handle(MessageContracts.GetParentEnvironmentRequest request, CancellationToken cancellationToken)
        {
            // The typed request id is unwrapped to the plain string key that this store is indexed
            // by.
            var environment = await parentEnvironmentStore.GetAsync(request.Id.Value, cancellationToken);
            
            // The constructor arguments must stay in this order: id, space, name, slug, sort
            // order, guided failure, then deprovisioning rule.
            return new MessageContracts.GetParentEnvironmentResponse(environment.Id.ToDeploymentEnvironmentId(),
                                                                    environment.SpaceId,
                                                                    environment.Name,
                                                                    environment.Slug,                                                                   
                                                                    environment.SortOrder,
                                                                    environment.UseGuidedFailure,
                                                                    environment.AutomaticDeprovisioningRule.ToAutomaticDeprovisioningRuleResource())
            {
               Description = environment.Description
            };
        }
    }
}
