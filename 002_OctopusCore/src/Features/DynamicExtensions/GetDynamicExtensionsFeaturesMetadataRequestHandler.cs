/*
 * Answers a features-metadata request by reading the current settings from the scripts
 * configuration store and returning their Features inside a
 * DynamicExtensionsFeaturesMetadataResource. The request's contents and the cancellation token are
 * never read.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Features.Licensing;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DynamicExtensions;

public class GetDynamicExtensionsFeaturesMetadataRequestHandler :
    IHandleRequest<GetDynamicExtensionsFeaturesMetadataRequest, GetDynamicExtensionsFeaturesMetadataResponse>
{
    readonly IDynamicExtensionsScriptsConfigurationStore store;

    public GetDynamicExtensionsFeaturesMetadataRequestHandler(IDynamicExtensionsScriptsConfigurationStore store)
    {
        this.store = store;
    }

    public async Task<GetDynamicExtensionsFeaturesMetadataResponse> Handle(GetDynamicExtensionsFeaturesMetadataRequest request, CancellationToken cancellationToken)
    {
        // Awaiting an already completed task keeps the method async while all of its work runs
        // synchronously.
        await Task.CompletedTask;

        // ToArray builds a new array from the settings' features for the response.
        return new GetDynamicExtensionsFeaturesMetadataResponse(new DynamicExtensionsFeaturesMetadataResource
        {
            Features = store.GetSettings().Features.ToArray()
        });
    }
}
