/*
 * Updates the deprecations configuration through the mediator and returns the
 * DeprecationsConfigurationResource from the response, with the controller tied to the
 * deprecations configuration feature toggle.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Configuration.DeprecationsConfiguration.MessageContracts;
using Octopus.Core.Resources;
using Octopus.FeatureToggles;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.Deprecations;

/// <summary>
/// The FeatureToggle attribute names DeprecationsConfigurationFeatureToggle, so this endpoint's
/// availability follows that toggle rather than anything in the action.
/// </summary>
[FeatureToggle(typeof(DeprecationsConfigurationFeatureToggle))]
public class ModifyDeprecationsConfigurationController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyDeprecationsConfigurationController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("deprecationsconfiguration")]
    public async Task<DeprecationsConfigurationResource> ModifyDeprecationsConfiguration(
        ModifyDeprecationsConfigurationCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);

        // Only DeprecationsConfigurationResource is returned, not the rest of the command
        // response.
        return response.DeprecationsConfigurationResource;
    }
}
