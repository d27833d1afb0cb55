/*
 * Serves GET performanceconfiguration. The request goes through the mediator's Request path, and
 * the caller receives only the PerformanceConfigurationResource held in the response's Resource
 * property. Nullable reference annotations are enabled for this file.
 */
#nullable enable
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Performance.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Performance
{
    public class GetPerformanceConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetPerformanceConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares its route with SetPerformanceConfigurationController, which answers the PUT and
        /// returns the same resource type.
        /// </summary>
        [HttpGet("performanceconfiguration")]
        public async Task<PerformanceConfigurationResource> GetPerformanceConfiguration(GetPerformanceConfigurationRequest request, CancellationToken cancellationToken)
            => (await mediator. Request<GetPerformanceConfigurationRequest, GetPerformanceConfigurationResponse>(request, cancellationToken)).Resource;
    }
}
