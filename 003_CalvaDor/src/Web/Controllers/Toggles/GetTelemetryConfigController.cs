/*
 * Serves GET telemetry/config, returning the value of a fixed environment variable, with
 * string.Empty as the default passed to TryGetOrDefault.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Properties;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Toggles
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetTelemetryConfigController : SystemScopedApiController
    {
        [HttpGet("telemetry/config")]
        public async Task<string> GetAmplitudeApiKey(CancellationToken cancellationToken)
        {
            // Awaiting a completed task keeps the async signature. The method does no asynchronous
            // work and never uses the cancellation token.
            await Task.CompletedTask;

            return EnvironmentVariables.TryGetOrDefault("Octopus__OctoToggle__AmplitudeApiKey", string.Empty);
        }
    }
}
