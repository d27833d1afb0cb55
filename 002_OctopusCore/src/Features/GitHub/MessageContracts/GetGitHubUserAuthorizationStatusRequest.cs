/*
 * A system-scoped authorization status query with one optional flag that asks for user details in
 * the response.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using Attribute = System.Attribute;

namespace Octopus.Core.Features.GitHub.MessageContracts;
[MessageContract]
public class GetGitHubUserAuthorizationStatusRequest : IRequest<GetGitHubUserAuthorizationStatusRequest, GetGitHubUserAuthorizationStatusResponse>, ISystemScoped
{
    public GetGitHubUserAuthorizationStatusRequest()
    {
    }

    /// <summary>
    /// A plain bool that defaults to false, so user details are asked for only when a caller sets
    /// it to true.
    /// </summary>
    [Optional]
    public bool IncludeUserDetails { get; set; }
}
