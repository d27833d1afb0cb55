/*
 * Checks from outside that an issuer publishes exactly the signing keys this server stores. Handle
 * resolves the issuer, downloads its discovery document over HTTP and compares it field by field
 * with the locally built one. It then downloads the key set named by that document's jwks_uri and
 * matches it against the stored keys. Finally it picks the next key to sign with and has
 * ISigningKeyValidator prove that a token signed by it validates against the downloaded keys. Each
 * failed step throws a DomainException; success returns an empty response.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.JsonWebKeys.MessageContracts;
using Octopus.Core.Features.OpenIdConfigurations;
using Octopus.Core.Features.OpenIdConfigurations.MessageContracts;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Mediator;
using JsonWebKey = Octopus.Core.Features.JsonWebKeys.MessageContracts.JsonWebKey;

namespace Octopus.Core.Features.Signing;

public class VerifySigningKeysCommandV1Handler(
    IReadOnlyDocumentStore<SigningKey, SigningKeyId> signingKeyStore,
    IOctopusHttpClientFactory httpClientFactory,
    ISigningKeyValidator signingKeyValidator,
    IOpenIdConfigurationProvider openIdConfigurationProvider,
    IAuthenticationConfigurationStore authenticationConfigurationStore
) : IHandleCommand<VerifySigningKeysCommandV1, VerifySigningKeysResponseV1>
{
    public async Task<VerifySigningKeysResponseV1> Handle(VerifySigningKeysCommandV1 command, CancellationToken cancellationToken)
    {
        // An issuer from the command loses trailing slashes, so the discovery path joins with a
        // single slash. An empty string does not fall back to configuration and then fails
        // ValidateIssuer. The configured issuer is used untrimmed.
        var issuer = command.Issuer?.TrimEnd('/') ?? authenticationConfigurationStore.GetOpenIdConnectIssuerUrl();
        ValidateIssuer(issuer);

        // Unset means true. The flag filters only the stored keys, yet the count check still
        // requires the issuer's key set to match that filtered set exactly.
        var includeExpiredKeys = command.IncludeExpiredKeys.GetValueOrDefault(true);

        var actualOpenIdConfiguration = await GetOpenIdConfiguration(issuer, cancellationToken);
        ValidateOpenIdConfiguration(actualOpenIdConfiguration, issuer);

        // The key set URL comes from the downloaded document, which was already shown equal to the
        // expected one.
        var issuerKeys = await GetJsonWebKeys(actualOpenIdConfiguration.JwksUri, cancellationToken);

        var storedKeys = await signingKeyStore.Query()
                                              .Where(x => includeExpiredKeys || x.Expired == null)
                                              .ToListAsync(cancellationToken);

        // Runs before a key is picked, so a missing or extra published key fails even when the
        // next key would validate.
        ValidateAllKeysArePresent(storedKeys, issuerKeys);

        var nextSigningKey = GetNextSigningKey(storedKeys);

        var issuerSecurityKeys = issuerKeys.Keys.Select(ConvertJsonWebKeyToPublicSigningKey).ToArray();

        await signingKeyValidator.ValidateSigningKeys(issuer, nextSigningKey, issuerSecurityKeys, cancellationToken);

        return new VerifySigningKeysResponseV1();
    }

    /// <summary>
    /// NotNull tells the compiler that issuer is non-null after a normal return, letting Handle use
    /// it without a null check.
    /// </summary>
    void ValidateIssuer([NotNull] string? issuer)
    {
        if (string.IsNullOrWhiteSpace(issuer))
        {
            throw new DomainException("The issuer must be provided either in the command or in the configuration");
        }

        if (!Uri.IsWellFormedUriString(issuer, UriKind.Absolute))
        {
            throw new DomainException("The issuer must be a valid absolute URI.");
        }
    }

    void ValidateOpenIdConfiguration(OpenIdConfiguration? actualOpenIdConfiguration, string issuer)
    {
        var openIdConfiguration = openIdConfigurationProvider.GetOpenIdConfiguration(issuer);

        // Every listed field must match. Lists compare with SequenceEqual, so the same values in a
        // different order count as different.
        if (!AreOpenIdConfigurationsEqual(openIdConfiguration, actualOpenIdConfiguration))
        {
            throw new DomainException("The issuer's OpenId configuration does not match the expected configuration");
        }
    }

    static bool AreOpenIdConfigurationsEqual(OpenIdConfiguration expected, OpenIdConfiguration? actual)
    {
        if (actual == null)
        {
            return false;
        }

        return expected.Issuer == actual.Issuer
               && expected.TokenEndpoint == actual.TokenEndpoint
               && expected.JwksUri == actual.JwksUri
               && expected.SubjectTypesSupported.SequenceEqual(actual.SubjectTypesSupported)
               && expected.ResponseTypesSupported.SequenceEqual(actual.ResponseTypesSupported)
               && expected.ClaimsSupported.SequenceEqual(actual.ClaimsSupported)
               && expected.IdTokenSigningAlgorithmValuesSupported.SequenceEqual(actual.IdTokenSigningAlgorithmValuesSupported)
               && expected.ScopesSupported.SequenceEqual(actual.ScopesSupported);
    }

    /// <summary>
    /// Equal counts plus every stored id being found in the key set means nothing is missing or
    /// extra, provided the ids in the key set are distinct. Example: stored A,B and published A,C
    /// pass the count check but fail on B.
    /// </summary>
    void ValidateAllKeysArePresent(List<SigningKey> storedKeys, JsonWebKeyCollection issuerKeys)
    {
        if (storedKeys.Count != issuerKeys.Keys.Count)
        {
            throw new DomainException("The number of signing keys does not match the number of keys in the issuer's jwks");
        }

        foreach (var storedSigningKey in storedKeys)
        {
            var exists = issuerKeys.Keys.FirstOrDefault(k => k.KeyId == storedSigningKey.Id.Value);
            if (exists is null)
            {
                throw new DomainException("The signing key with id " + storedSigningKey.Id.Value + " is not present in the issuer's jwks");
            }
        }
    }

    /// <summary>
    /// Prefers the first key that is not activated, else the first activated key that has not
    /// expired, in the order the query returned them; with neither, it throws. Example: a list with
    /// one unactivated key and one active key yields the unactivated one.
    /// </summary>
    static PrivateSigningKey GetNextSigningKey(List<SigningKey> signingKeys)
    {
        var nextSigningKey = signingKeys.FirstOrDefault(k => !k.IsActivated());
        if (nextSigningKey != null)
        {
            return nextSigningKey.ToPrivateSigningKey();
        }

        var currentSigningKeyButNotExpired = signingKeys.FirstOrDefault(k => k.IsActivated() && !k.IsExpired());
        if (currentSigningKeyButNotExpired != null)
        {
            return currentSigningKeyButNotExpired.ToPrivateSigningKey();
        }

        throw new DomainException("No signing key available to validate");
    }

    async Task<OpenIdConfiguration> GetOpenIdConfiguration(string issuer, CancellationToken cancellationToken)
    {
        var openIdConfigurationUrl = $"{issuer}/.well-known/openid-configuration";
        var metadata = await GetMetadata(openIdConfigurationUrl, cancellationToken);
        // Deserialised with Json.NET into the response contract; a null result, as from a body of
        // literal null, is rejected.
        var openIdConfigurationResponse = JsonConvert.DeserializeObject<GetOpenIdConfigurationResponse>(metadata);
        if (openIdConfigurationResponse == null)
        {
            throw new DomainException("Unable to parse openid-configuration");
        }

        return openIdConfigurationResponse.ToOpenIdConfiguration();
    }

    async Task<JsonWebKeyCollection> GetJsonWebKeys(string jwksUri, CancellationToken cancellationToken)
    {
        var metadata = await GetMetadata(jwksUri, cancellationToken);
        var jsonWebKeys = JsonConvert.DeserializeObject<JsonWebKeyCollection>(metadata);
        if (jsonWebKeys == null)
        {
            throw new DomainException("Unable to parse jwks");
        }

        return jsonWebKeys;
    }

    /// <summary>
    /// Any non-success status becomes a DomainException naming the URL, and the body is read as
    /// text only on success. The response is disposed, the client is not.
    /// </summary>
    async Task<string> GetMetadata(string url, CancellationToken cancellationToken)
    {
        var client = httpClientFactory.CreateClient();
        using var response = await client.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DomainException("Unable to retrieve metadata from " + url);
        }

        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds an RSA public key from the JWK's base64url modulus and exponent and exports it in
    /// PKCS#1 RSAPublicKey form, keyed by the JWK's kid.
    /// </summary>
    static PublicSigningKey ConvertJsonWebKeyToPublicSigningKey(JsonWebKey jwk)
    {
        var rsa = System.Security.Cryptography.RSA.Create();
        var rsaParameters = new System.Security.Cryptography.RSAParameters
        {
            Modulus = Base64UrlEncoder.DecodeBytes(jwk.Modulus),
            Exponent = Base64UrlEncoder.DecodeBytes(jwk.Exponent)
        };

        rsa.ImportParameters(rsaParameters);
        var publicKey = rsa.ExportRSAPublicKey();

        return new PublicSigningKey(jwk.KeyId, publicKey);
    }
}
