/*
 * Serves the SMTP configuration at two routes that send the same request type through the
 * mediator. The smtpconfiguration route returns only the SmtpConfiguration resource, while
 * smtpconfiguration/v1 returns the whole GetSmtpConfigurationResponse.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Configuration.Smtp
{
    public class GetSmtpConfigurationController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetSmtpConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("smtpconfiguration")]
        public async Task<SmtpConfigurationResource> GetSmtpConfiguration_Legacy(GetSmtpConfigurationRequest request, CancellationToken cancellationToken)
        {
            // Unwrapping SmtpConfiguration makes the body of the unversioned route a bare
            // resource, so its clients never see the response wrapper.
            return (await mediator.Request(request, cancellationToken)).SmtpConfiguration;
        }

        [HttpGet("smtpconfiguration/v1")]
        public async Task<GetSmtpConfigurationResponse> GetSmtpConfiguration(GetSmtpConfigurationRequest request, CancellationToken cancellationToken)
        {
            // The v1 route returns the response unchanged, including any members beyond
            // SmtpConfiguration.
            return await mediator.Request(request, cancellationToken);
        }
    }
}
