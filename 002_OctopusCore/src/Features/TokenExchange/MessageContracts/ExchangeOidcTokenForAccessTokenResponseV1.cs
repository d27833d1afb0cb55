/*
 * Message contract for the token-exchange reply. It holds the issued access token, its token type
 * and issued-token type, and a lifetime in seconds. Each property uses a snake_case wire name such
 * as access_token for both JSON and model binding.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TokenExchange.MessageContracts;

[MessageContract]
public class ExchangeOidcTokenForAccessTokenResponseV1
{
    /// <summary>
    /// Being protected, this constructor leaves code outside the class hierarchy only the
    /// four-argument constructor to build a reply.
    /// </summary>
    protected ExchangeOidcTokenForAccessTokenResponseV1()
    {
    }

    /// <summary>
    /// Stores the values exactly as passed. Nothing checks that the strings are non-empty or that
    /// expiresIn is positive.
    /// </summary>
    public ExchangeOidcTokenForAccessTokenResponseV1(string accessToken,
        string issuedTokenType,
        string tokenType,
        int expiresIn)
    {
        AccessToken = accessToken;
        IssuedTokenType = issuedTokenType;
        TokenType = tokenType;
        ExpiresIn = expiresIn;
    }

    [JsonProperty("access_token")]
    [ModelBinder(Name = "access_token")]
    [Required]
    public string AccessToken { get; set; }

    [JsonProperty("issued_token_type")]
    [ModelBinder(Name = "issued_token_type")]
    [Required]
    public string IssuedTokenType { get; set; }

    [JsonProperty("token_type")]
    [ModelBinder(Name = "token_type")]
    [Required]
    public string TokenType { get; set; }

    [JsonProperty("expires_in")]
    [ModelBinder(Name = "expires_in")]
    [Required]
    public int ExpiresIn { get; set; }
}
