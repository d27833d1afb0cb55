/*
 * Handles PUT smtpconfiguration by sending the bound ModifySmtpConfigurationCommand to the
 * mediator's Do path and returning the SmtpConfigurationResource from the response's
 * SmtpConfiguration property.
 */
#nullable enable
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Configuration.Smtp.MessageContracts;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Configuration.Smtp
{
    public class ModifySmtpConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifySmtpConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike the is-configured check, which reports a status, this action returns the SMTP
        /// configuration resource produced by the command.
        /// </summary>
        [HttpPut("smtpconfiguration")]
        public async Task<SmtpConfigurationResource> ModifySmtpConfiguration(ModifySmtpConfigurationCommand command, CancellationToken cancellationToken)
            => (await mediator.Do<ModifySmtpConfigurationCommand, ModifySmtpConfigurationResponse>(command, cancellationToken)).SmtpConfiguration;
    }
}
