using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.AccessTokens;

/// <summary>
/// The access token issued to the caller.
/// </summary>
[MessageContract]
public class GenerateAccessTokenResponse
{
    protected GenerateAccessTokenResponse()
    {
    }

    public GenerateAccessTokenResponse(string accessToken)
    {
        AccessToken = accessToken;
    }

    [Required]
    public string AccessToken { get; set; } = default!;
}
