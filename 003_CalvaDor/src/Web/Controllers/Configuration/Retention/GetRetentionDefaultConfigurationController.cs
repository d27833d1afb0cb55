/*
 * Serves GET configuration/retention-default by sending the request through the mediator's Request
 * path and returning just the RetentionDefaultConfigurationResource carried in the response.
 */
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Retention
{
    public class GetRetentionDefaultConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetRetentionDefaultConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares this route with ModifyRetentionDefaultConfigurationController, but that PUT
        /// returns no body while this GET returns the resource.
        /// </summary>
        [HttpGet("configuration/retention-default")]
        public async Task<RetentionDefaultConfigurationResource> GetRetentionDefaultConfiguration(
            GetRetentionDefaultConfigurationRequest request,
            CancellationToken cancellationToken)
            => (await mediator.Request<GetRetentionDefaultConfigurationRequest, GetRetentionDefaultConfigurationResponse>(request, cancellationToken)).Resource;
    }
}
