/*
 * Returns dynamic extension feature values on GET dynamic-extensions/features/values as the
 * Resource of the mediator's Request response. Like the metadata route, it is AllowAnonymous.
 * Writes to the same path go through the PUT action in
 * SetDynamicExtensionsFeaturesValuesController, which lacks that attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DynamicExtensions;

[AllowAnonymous]
public class GetDynamicExtensionsFeaturesValuesController(IMediator mediator) : SystemScopedApiController
{
    [HttpGet("dynamic-extensions/features/values")]
    public async Task<DynamicExtensionsFeaturesValuesResource> GetDynamicExtensionsFeaturesValues(GetDynamicExtensionsFeaturesValuesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDynamicExtensionsFeaturesValuesRequest, GetDynamicExtensionsFeaturesValuesResponse>(request, cancellationToken);
        return response.Resource;
    }
}
