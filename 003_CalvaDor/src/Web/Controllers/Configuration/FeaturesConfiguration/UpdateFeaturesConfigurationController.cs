/*
 * Handles PUT featuresconfiguration. The bound UpdateFeaturesConfigurationCommand goes to the
 * mediator's Do path, and the caller receives the FeaturesConfigurationResource taken from the
 * UpdateFeaturesConfigurationResponse.
 */
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.FeaturesConfiguration.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.FeaturesConfiguration
{
    public class UpdateFeaturesConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public UpdateFeaturesConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Returning the resource from the command's response lets a client read back what the
        /// command produced without issuing a separate GET.
        /// </summary>
        [HttpPut("featuresconfiguration")]
        public async Task<Core.Resources.FeaturesConfigurationResource> UpdateFeaturesConfiguration(UpdateFeaturesConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do<UpdateFeaturesConfigurationCommand, UpdateFeaturesConfigurationResponse>(command, cancellationToken)).FeaturesConfigurationResource;
    }
}
