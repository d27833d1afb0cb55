using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Octopus.Core.Features.JsonWebKeys.MessageContracts;

/// <summary>
/// One public key in JSON Web Key form; each property is written under its short JWK member name
/// (e, kid, kty, n, use).
/// </summary>
public class JsonWebKey
{
    /// <summary>
    /// Values are stored exactly as given; the constructor checks none of them.
    /// </summary>
    public JsonWebKey(string exponent, string keyId, string keyType, string modulus, string use)
    {
        Exponent = exponent;
        KeyId = keyId;
        KeyType = keyType;
        Modulus = modulus;
        Use = use;
    }

    /// <summary>
    /// RSA exponent
    /// </summary>
    [JsonProperty(PropertyName = "e")]
    [Required]
    public string Exponent { get; set; }

    /// <summary>
    /// Key ID
    /// </summary>
    [JsonProperty(PropertyName = "kid")]
    [Required]
    public string KeyId { get; set; }

    /// <summary>
    /// Key type
    /// </summary>
    [JsonProperty(PropertyName = "kty")]
    [Required]
    public string KeyType { get; set; }

    /// <summary>
    /// RSA modulus
    /// </summary>
    [JsonProperty(PropertyName = "n")]
    [Required]
    public string Modulus { get; set; }
    
    /// <summary>
    /// Intended use
    /// </summary>
    [JsonProperty(PropertyName = "use")]
    [Required]
    public string Use { get; set; }
}

/// <summary>
/// Same "keys" shape as GetJsonWebKeysResponse, but with no parameterless constructor.
/// </summary>
public class JsonWebKeyCollection
{
    public JsonWebKeyCollection(IReadOnlyCollection<JsonWebKey> keys)
    {
        Keys = keys;
    }

    /// <summary>
    /// A collection of JSON Web Keys
    /// </summary>
    [JsonProperty(PropertyName = "keys")]
    [Required]
    public IReadOnlyCollection<JsonWebKey> Keys { get; set; }
}
