/*
 * Runs a Git connectivity test for one project as a POST command through the mediator's Do path.
 * The TestGitSettingsResponse is returned unchanged, so whatever detail the handler builds reaches
 * the caller.
 */
using CalvaDor.Extensibility.Mediator;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Projects
{
    public class TestGitSettingsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public TestGitSettingsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("projects/{projectId}/git/connectivity-test")]
        public async Task<TestGitSettingsResponse> TestGitSettings(TestGitSettingsCommand command, CancellationToken cancellationToken) =>
            await mediator.Do<TestGitSettingsCommand, TestGitSettingsResponse>(command, cancellationToken);
    }
}
