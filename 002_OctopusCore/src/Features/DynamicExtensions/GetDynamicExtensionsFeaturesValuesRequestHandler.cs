/*
 * Answers a features-values request by putting whatever the features configuration store's
 * GetOptions returns into the resource's Values. The request's fields and the cancellation token
 * go unused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Features.Licensing;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicExtensions;

public class GetDynamicExtensionsFeaturesValuesRequestHandler :
    IHandleRequest<GetDynamicExtensionsFeaturesValuesRequest, GetDynamicExtensionsFeaturesValuesResponse>
{
    readonly IDynamicExtensionsFeaturesConfigurationStore store;

    public GetDynamicExtensionsFeaturesValuesRequestHandler(IDynamicExtensionsFeaturesConfigurationStore store)
    {
        this.store = store;
    }

    public async Task<GetDynamicExtensionsFeaturesValuesResponse> Handle(GetDynamicExtensionsFeaturesValuesRequest request, CancellationToken cancellationToken)
    {
        // Nothing here waits, because the awaited task is already complete.
        await Task.CompletedTask;

        // The store's result is assigned as it is, with no ToArray, so its type follows whatever
        // GetOptions returns.
        return new GetDynamicExtensionsFeaturesValuesResponse(new DynamicExtensionsFeaturesValuesResource
        {
            Values = store.GetOptions()
        });
    }
}
