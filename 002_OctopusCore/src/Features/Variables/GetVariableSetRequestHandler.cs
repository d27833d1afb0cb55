/*
 * Loads a variable set by database id, maps it into a resource, lets the rectifier adjust that
 * resource against the loaded set, and returns it in a response. Mapping has to come before
 * rectifying, because the rectifier is given both the mapped resource and the source set.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Variables;

public class GetVariableSetRequestHandler : IHandleRequest<GetVariableSetRequest, GetVariableSetResponse>
{
    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore;
    readonly ICreateVariableSetResourceFromVariableSet resourceCreator;
    readonly IVariableRectifier variableRectifier;

    public GetVariableSetRequestHandler(
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore,
        ICreateVariableSetResourceFromVariableSet resourceCreator,
        IVariableRectifier variableRectifier)
    {
        this.variableSetStore = variableSetStore;
        this.resourceCreator = resourceCreator;
        this.variableRectifier = variableRectifier;
    }

    public async Task<GetVariableSetResponse> Handle(GetVariableSetRequest request, CancellationToken cancellationToken)
    {
        // request.Id is always wrapped as a database id, so this handler reads only
        // database-stored sets, never Git-keyed ones.
        var variableSet = await variableSetStore.GetAsync(new VariableSetDatabaseId(request.Id), cancellationToken);

        var resource = resourceCreator.Create(variableSet);

        // Awaited before returning so the response carries the resource as the rectifier left it.
        await variableRectifier.Rectify(resource, variableSet, cancellationToken);

        return new(resource);
    }
}
