/*
 * Validates a Git ref for one project through the mediator's Do path and returns the response as
 * is. The action is marked Obsolete and carries SwaggerIgnore, but routing still serves it. The v2
 * controller exposes a separate command on projects/{projectId}/git/validate/v2.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class ValidateGitRefController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public ValidateGitRefController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [Obsolete]
        [SwaggerIgnore]
        [HttpPost("projects/{projectId}/git/validate")]
        public async Task<ValidateGitRefResponse> ValidateGitRef(ValidateGitRefCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<ValidateGitRefCommand, ValidateGitRefResponse>(command, cancellationToken);
        }
    }
}
