/*
 * Returns a blank machine policy for the current space to serve as a template. The factory builds
 * a new policy, which allocates it an id, and that id is cleared before mapping so the template
 * carries none.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachinePolicies.MessageContracts;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.MachinePolicyMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Policies;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MachinePolicies
{
    internal class GetMachinePolicyTemplateRequestHandler : IHandleRequest<GetMachinePolicyTemplateRequest, GetMachinePolicyTemplateResponse>
    {
        /// <summary>
        /// The space partition is resolved lazily, only when a template is actually requested.
        /// </summary>
        readonly System.Lazy<ISpecificSpacePartition> spacePartition;
        private readonly IMachinePolicyFactory machinePolicyFactory;

        public GetMachinePolicyTemplateRequestHandler(System.Lazy<ISpecificSpacePartition> spacePartition, IMachinePolicyFactory machinePolicyFactory)
        {
            this.spacePartition = spacePartition;
            this.machinePolicyFactory = machinePolicyFactory;
        }

        public async Task<GetMachinePolicyTemplateResponse> Handle(GetMachinePolicyTemplateRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var model = await machinePolicyFactory.CreateEmpty(spacePartition.Value.SpaceId, cancellationToken);
            // WithPropertyValue sets Id to null on the model before it is mapped to the resource.
            return new GetMachinePolicyTemplateResponse(model.WithPropertyValue(p => p.Id, null).ToMachinePolicyResource());
        }
    }
}
