/*
 * Carries the key set, serialised with a lower-case "keys" property as a JWK Set document expects.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.JsonWebKeys.MessageContracts;

[MessageContract]
public class GetJsonWebKeysResponse
{
    /// <summary>
    /// For deserialisers only; Keys stays null until set.
    /// </summary>
    protected GetJsonWebKeysResponse()
    {

    }

    public GetJsonWebKeysResponse(IReadOnlyCollection<JsonWebKey> keys)
    {
        Keys = keys;
    }

    [JsonProperty(PropertyName = "keys")]
    [Required]
    public IReadOnlyCollection<JsonWebKey> Keys { get; set; }
}
