/*
 * Carries the five string parts of a public JSON Web Key (exponent, key id, key type, modulus,
 * use) and copies them into the message-contract JsonWebKey type of the same name.
 */
namespace Octopus.Core.Infrastructure.Signing;

public class JsonWebKey
{
    public JsonWebKey(string exponent, string keyId, string keyType, string modulus, string use)
    {
        Exponent = exponent;
        KeyId = keyId;
        KeyType = keyType;
        Modulus = modulus;
        Use = use;
    }
    public string Exponent { get; set; }
    public string KeyId { get; set; }
    public string KeyType { get; set; }
    public string Modulus { get; set; }
    public string Use { get; set; }
}

public static class JsonWebKeyExtensionMethods
{
    public static Octopus.Core.Features.JsonWebKeys.MessageContracts.JsonWebKey ToJsonWebKeyMessageContract(this JsonWebKey jsonWebKey) {
        // Arguments are passed by position and all are strings, so this order must match the
        // contract constructor's parameter order or values land in the wrong fields silently.
        return new Octopus.Core.Features.JsonWebKeys.MessageContracts.JsonWebKey(jsonWebKey.Exponent, jsonWebKey.KeyId, jsonWebKey.KeyType, jsonWebKey.Modulus, jsonWebKey.Use);
    }
}
