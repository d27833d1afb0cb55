/*
 * Handles PUT configuration/retention-default by passing the bound command to the mediator's Do
 * path. The action returns no content.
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
    public class ModifyRetentionDefaultConfigurationController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ModifyRetentionDefaultConfigurationController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("configuration/retention-default")]
        public async Task ModifyRetentionDefaultConfiguration(ModifyRetentionDefaultConfigurationCommand command, CancellationToken cancellationToken)
            => await mediator.Do<ModifyRetentionDefaultConfigurationCommand, ModifyRetentionDefaultConfigurationResponse>(command, cancellationToken);
    }
}
