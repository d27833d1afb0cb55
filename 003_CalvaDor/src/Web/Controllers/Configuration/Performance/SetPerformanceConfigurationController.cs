/*
 * Handles PUT performanceconfiguration. The bound SetPerformanceConfigurationCommand is sent
 * through the mediator's Do path, and the PerformanceConfigurationResource from its response
 * becomes the body, the same type the GET on this route returns.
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
    public class SetPerformanceConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public SetPerformanceConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// If the mediator returns a null response, reading Resource throws before any body is
        /// written, so the handler behind Do has to produce a response.
        /// </summary>
        [HttpPut("performanceconfiguration")]
        public async Task<PerformanceConfigurationResource> SetPerformanceConfiguration(SetPerformanceConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do<SetPerformanceConfigurationCommand, SetPerformanceConfigurationResponse>(command, cancellationToken)).Resource;
    }
}
