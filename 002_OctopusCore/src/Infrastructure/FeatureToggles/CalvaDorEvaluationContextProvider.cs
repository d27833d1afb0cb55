/*
 * Supplies the feature-toggle evaluation context from the configured server base URL.
 */
using System.Collections.Generic;
using Octopus.Core.Configuration;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class CalvaDorEvaluationContextProvider : IEvaluationContextProvider
{
    readonly IServerUrlConfiguration serverUrlConfiguration;

    public CalvaDorEvaluationContextProvider(
        IServerUrlConfiguration serverUrlConfiguration
    )
    {
        this.serverUrlConfiguration = serverUrlConfiguration;
    }

    /// <summary>
    /// Builds a new one-entry dictionary on each call. Only Uri.Host is used, so scheme, port and
    /// path are not included under "serverUri".
    /// </summary>
    public Dictionary<string, string> GetEvaluationContext()
        => new() { ["serverUri"] = serverUrlConfiguration.BaseUrl.Host };
}
