/*
 * Accepts a POST of project intents for a named project and forwards the command to the mediator,
 * returning its response unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectIntents.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.ProjectIntents
{
    public class SetProjectIntentsBffController : SpaceScopedBffController
    {
        readonly IMediator mediator;

        public SetProjectIntentsBffController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Shares its route with the GET in GetProjectIntentsBffController, so only the HTTP method
        /// decides which of the two actions runs.
        /// </summary>
        [HttpPost("projects/{projectName}/intents")]
        public async Task<SetProjectIntentsBffResponse> SetProjectIntentsBff(SetProjectIntentsBffCommand command, CancellationToken cancellationToken)
            => await mediator.Do<SetProjectIntentsBffCommand, SetProjectIntentsBffResponse>(command, cancellationToken);
    }
}
