/*
 * Returns the variables scoped only to one static deployment environment. The handler first loads
 * that environment from the document store. It then passes the stored environment's id, with the
 * Environment scope field, to the single-scope variable finder and wraps the result in the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments;

public class GetVariablesScopedToSingleEnvironmentRequestHandler : IHandleRequest<GetVariablesScopedToSingleEnvironmentRequest, GetVariablesScopedToSingleEnvironmentResponse>
{
    readonly IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
    readonly ISinglyScopedVariableFinder singlyScopedVariableFinder;

    public GetVariablesScopedToSingleEnvironmentRequestHandler(IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
                                                               ISinglyScopedVariableFinder singlyScopedVariableFinder)
    {
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.singlyScopedVariableFinder = singlyScopedVariableFinder;
    }

    public async Task<GetVariablesScopedToSingleEnvironmentResponse> Handle(GetVariablesScopedToSingleEnvironmentRequest request, CancellationToken cancellationToken)
    {
        // The id handed to the finder is read back from the loaded document rather than taken from
        // the request, so the lookup only goes ahead once the store has returned an environment.
        var environmentId = (await deploymentEnvironmentDocumentStore.GetAsync(request.EnvironmentId.Value, cancellationToken)).Id;
        return new GetVariablesScopedToSingleEnvironmentResponse(await singlyScopedVariableFinder.Find(environmentId, Octopus.Variables.ScopeField.Environment, cancellationToken));
    }
}
