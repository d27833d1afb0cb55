/*
 * Returns the value looked up under Octopus__OctoToggle__ClientIdentifier through
 * EnvironmentVariables.TryGetOrDefault, without the mediator; IgnoreApi keeps this route out of
 * generated API descriptions.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Properties;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.FeatureToggles
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetClientIdentifierController : SystemScopedApiController
    {
        [HttpGet("projects/featuretoggles/clientidentifier")]
        public async Task<string> GetClientIdentifier(CancellationToken cancellationToken)
        {
            // Awaiting a completed task gives the async method an await while it still finishes
            // synchronously.
            await Task.CompletedTask;
            return EnvironmentVariables.TryGetOrDefault("Octopus__OctoToggle__ClientIdentifier", string.Empty);
        }
    }
}
