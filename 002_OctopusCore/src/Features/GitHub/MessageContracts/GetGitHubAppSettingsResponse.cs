/*
 * Reports two independent flags about whether the GitHub App and the trusted flow can be used.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppSettingsResponse
{
    protected GetGitHubAppSettingsResponse()
    {
    }

    /// <summary>
    /// Both flags are bool, so [Required] cannot reject them. The protected constructor leaves both
    /// flags false.
    /// </summary>
    public GetGitHubAppSettingsResponse(bool canUseGitHubApp, bool canUseTrustedFlow)
    {
        CanUseGitHubApp = canUseGitHubApp;
        CanUseTrustedFlow = canUseTrustedFlow;
    }

    [Required]
    public bool CanUseGitHubApp { get; protected set; }

    [Required]
    public bool CanUseTrustedFlow { get; protected set; }
}
