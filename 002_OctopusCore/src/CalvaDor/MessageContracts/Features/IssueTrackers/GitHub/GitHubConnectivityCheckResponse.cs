/*
 * Defines the reply to a GitHub connectivity check: a list of ConnectivityCheckMessage entries,
 * set by the constructor and marked Required. The empty protected constructor leaves the list
 * null.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.IssueTrackers.GitHub;

/// <summary>
/// What the connectivity check found, message by message.
/// </summary>
[MessageContract]
public class GitHubConnectivityCheckResponse
{
    protected GitHubConnectivityCheckResponse()
    {
    }

    public GitHubConnectivityCheckResponse(List<ConnectivityCheckMessage> messages)
    {
        Messages = messages;
    }

    [Required]
    public List<ConnectivityCheckMessage> Messages { get; set; } = default!;
}
