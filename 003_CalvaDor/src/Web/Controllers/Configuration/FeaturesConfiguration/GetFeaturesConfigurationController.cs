/*
 * Serves GET featuresconfiguration by sending the request through the mediator's Request path. It
 * returns only the FeaturesConfigurationResource from the response, the same resource type the PUT
 * on this route returns.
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
    public class GetFeaturesConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetFeaturesConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares its route with UpdateFeaturesConfigurationController, and the HTTP verb alone
        /// separates reading from updating.
        /// </summary>
        [HttpGet("featuresconfiguration")]
        public async Task<Core.Resources.FeaturesConfigurationResource> GetFeaturesConfiguration(GetFeaturesConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator.Request<GetFeaturesConfigurationRequest, GetFeaturesConfigurationResponse>(request, cancellationToken)).FeaturesConfigurationResource;
    }
}
