/*
 * Message contract for an OIDC token-exchange request carrying the grant type, audience, subject
 * token and subject token type. Each property binds from and serializes to a snake_case name, such
 * as subject_token, which matches the OAuth token-exchange form fields. Every property is marked
 * Required for validation.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.TokenExchange.MessageContracts;

[MessageContract]
public class ExchangeOidcTokenForAccessTokenCommandV1 : ICommand<ExchangeOidcTokenForAccessTokenCommandV1, ExchangeOidcTokenForAccessTokenResponseV1>, ISystemScoped
{
    /// <summary>
    /// The public parameterless constructor lets model binding and JSON deserialization create the
    /// object and then fill it through the property setters.
    /// </summary>
    public ExchangeOidcTokenForAccessTokenCommandV1()
    {
    }

    /// <summary>
    /// Stores the four values as given, with no checks.
    /// </summary>
    public ExchangeOidcTokenForAccessTokenCommandV1(string grantType,
        string audience,
        string subjectToken,
        string subjectTokenType)
    {
        GrantType = grantType;
        Audience = audience;
        SubjectToken = subjectToken;
        SubjectTokenType = subjectTokenType;
    }

    [JsonProperty("grant_type")]
    [ModelBinder(Name = "grant_type")]
    [Required]
    public string GrantType { get; set; }

    [JsonProperty("audience")]
    [ModelBinder(Name = "audience")]
    [Required]
    public string Audience { get; set; }

    [JsonProperty("subject_token")]
    [ModelBinder(Name = "subject_token")]
    [Required]
    public string SubjectToken { get; set; }

    [JsonProperty("subject_token_type")]
    [ModelBinder(Name = "subject_token_type")]
    [Required]
    public string SubjectTokenType { get; set; }
}
