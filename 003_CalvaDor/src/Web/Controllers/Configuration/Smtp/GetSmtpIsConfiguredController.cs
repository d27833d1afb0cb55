/*
 * Answers whether SMTP is configured on two routes backed by the same mediator request. The
 * unversioned route returns only the SmtpIsConfiguredResource from the response, while the v1
 * route returns the whole GetSmtpIsConfiguredResponse.
 */
#nullable enable
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Smtp
{
    public class GetSmtpIsConfiguredController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetSmtpIsConfiguredController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unwraps SmtpIsConfigured, so this route's body is the resource alone and never includes
        /// other fields of the response.
        /// </summary>
        [HttpGet("smtpconfiguration/isconfigured")]
        public async Task<SmtpIsConfiguredResource> GetSmtpIsConfigured_Legacy(GetSmtpIsConfiguredRequest request, CancellationToken cancellationToken)
            => (await mediator. Request<GetSmtpIsConfiguredRequest, GetSmtpIsConfiguredResponse>(request, cancellationToken)).SmtpIsConfigured;

        /// <summary>
        /// Returns the response wrapper unchanged, so adding fields to GetSmtpIsConfiguredResponse
        /// changes this route's body but not the unversioned one.
        /// </summary>
        [HttpGet("smtpconfiguration/isconfigured/v1")]
        public async Task<GetSmtpIsConfiguredResponse> GetSmtpIsConfigured(GetSmtpIsConfiguredRequest request, CancellationToken cancellationToken)
            => await mediator. Request<GetSmtpIsConfiguredRequest, GetSmtpIsConfiguredResponse>(request, cancellationToken);
    }
}
