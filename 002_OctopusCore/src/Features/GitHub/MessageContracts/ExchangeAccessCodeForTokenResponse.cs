/*
 * Reports the result of a code-for-token exchange as two plain strings.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class ExchangeAccessCodeForTokenResponse
{
    /// <summary>
    /// Both strings default to empty rather than null and have no [Required] attribute, so an
    /// instance built by the protected constructor holds two empty strings.
    /// </summary>
    public string Status { get; protected set; } = string.Empty;

    public string ErrorMessage { get; protected set; } = string.Empty;

    protected ExchangeAccessCodeForTokenResponse()
    {
    }

    public ExchangeAccessCodeForTokenResponse(string status,
        string errorMessage)
    {
        Status = status;
        ErrorMessage = errorMessage;
    }
}
