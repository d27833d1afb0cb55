/*
 * Loads several database-stored variable sets by id, maps each to a resource and lets the
 * rectifier adjust every resource against its source model before returning them together.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Variables
{
    public class GetAllVariablesRequestHandler :
        IHandleRequest<GetAllVariablesRequest, GetAllVariablesResponse>
    {
        private readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier>
            variableSetDocumentStore;

        private readonly ICreateVariableSetResourceFromVariableSet resourceCreator;
        private readonly IVariableRectifier variableRectifier;

        public GetAllVariablesRequestHandler(IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier>
                variableSetDocumentStore, ICreateVariableSetResourceFromVariableSet resourceCreator, IVariableRectifier variableRectifier)
        {
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.resourceCreator = resourceCreator;
            this.variableRectifier = variableRectifier;
        }

        public async Task<GetAllVariablesResponse> Handle(GetAllVariablesRequest request, CancellationToken cancellationToken)
        {
            // Each incoming id is treated as a database variable set id, so Git-stored sets are
            // not fetched here.
            var ids = request.Ids.Select(id => new VariableSetDatabaseId(id)).ToArray();
            var models = await variableSetDocumentStore.GetManyAsync(ids, cancellationToken);
            // Each resource stays paired with the model it came from because Rectify needs both;
            // ToList makes the mapping run once, so the objects rectified below are the same ones
            // returned rather than fresh copies a deferred Select would build again.
            var resources = models.Select(v =>
            {
                var resource = resourceCreator.Create(v);
                return (resource, v);
            }).ToList();

            // Rectification runs for all resources concurrently and must finish before the
            // response is built.
            await Task.WhenAll(resources.Select(r => variableRectifier.Rectify(r.resource, r.v, cancellationToken)));
            return new GetAllVariablesResponse(resources.Select(v => v.resource).ToArray());
        }
    }
}
