/*
 * Serves PUT variables/{id}. Route and body values are bound into a ModifyVariableSetCommand and
 * run through the mediator, which returns the updated set.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Variables
{
    public class ModifyVariableSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public ModifyVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut]
        [Route("variables/{id}")]
        public async Task<VariableSetResource> ModifyVariableSet(ModifyVariableSetCommand command, CancellationToken cancellationToken)
        {
            // The response wrapper is dropped so the body matches what a GET on variables/{id}
            // returns.
            return (await mediator.Do<ModifyVariableSetCommand, ModifyVariableSetResponse>(command, cancellationToken))
                .VariableSetResource;
        }
    }
}
