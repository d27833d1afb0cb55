/*
 * Sets dynamic extension feature values on PUT dynamic-extensions/features/values. The command
 * runs through the mediator's Do call, and the resulting Resource is returned. This class has no
 * AllowAnonymous, so unlike the GET on the same path it falls under whatever authorization the app
 * applies.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DynamicExtensions;

public class SetDynamicExtensionsFeaturesValuesController(IMediator mediator) : SystemScopedApiController
{
    [HttpPut("dynamic-extensions/features/values")]
    public async Task<DynamicExtensionsFeaturesValuesResource> SetDynamicExtensionsFeaturesValues(SetDynamicExtensionsFeaturesValuesCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<SetDynamicExtensionsFeaturesValuesCommand, SetDynamicExtensionsFeaturesValuesResponse>(command, cancellationToken);
        return response.Resource;
    }
}
