/*
 * Updates a library variable set on an HTTP PUT to libraryvariablesets/{id}. The bound command
 * goes through the mediator's Do call, and the response's LibraryVariableSetResource member is
 * returned.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class ModifyLibraryVariableSetController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public ModifyLibraryVariableSetController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPut("libraryvariablesets/{id}")]
        public async Task<LibraryVariableSetResource> ModifyLibraryVariableSet(ModifyLibraryVariableSetCommand command, CancellationToken cancellationToken)
        {
            // The member read here is LibraryVariableSetResource, not Resource as in the
            // LetsEncrypt and license controllers, because each response type names its own
            // member.
            return (await mediator.Do<ModifyLibraryVariableSetCommand, ModifyLibraryVariableSetResponse>(command, cancellationToken)).LibraryVariableSetResource;
        }
    }
}
