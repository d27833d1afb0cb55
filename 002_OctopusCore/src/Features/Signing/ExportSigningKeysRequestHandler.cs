/*
 * Builds a zip download holding the server's OpenID discovery document and its public JSON Web Key
 * Set. Handle checks the optional issuer and asks the configuration and key providers for current
 * data. It serialises both through the API contract serializer in GetJsonString, hands the two
 * strings to CreateSigningKeysArchive, and names the result from the clock's UTC time. No state is
 * kept between calls.
 */
using System.IO.Compression;
using System.Text;
using Octopus.Core.Features.JsonWebKeys.MessageContracts;
using Octopus.Core.Features.OpenIdConfigurations;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Serialization.Json;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;

namespace Octopus.Core.Features.Signing;

public class ExportSigningKeysRequestHandler : IHandleRequest<ExportSigningKeysRequest, ExportSigningKeysResponse>
{
    /// <summary>
    /// Entry names carry the .well-known folder, so the archive extracts into that directory rather
    /// than into flat files.
    /// </summary>
    const string OidcCongigJsonFileName = ".well-known/openid-configuration";
    const string JwksJsonFileName = ".well-known/jwks";

    readonly IClock clock;
    readonly ApiContractSerializer apiContractSerializer;
    readonly IOpenIdConfigurationProvider openIdConfigurationProvider;
    readonly IJsonWebKeyProvider jsonWebKeyProvider;

    public ExportSigningKeysRequestHandler(IClock clock, ApiContractSerializer apiContractSerializer, IOpenIdConfigurationProvider openIdConfigurationProvider, IJsonWebKeyProvider jsonWebKeyProvider)
    {
        this.clock = clock;
        this.apiContractSerializer = apiContractSerializer;
        this.openIdConfigurationProvider = openIdConfigurationProvider;
        this.jsonWebKeyProvider = jsonWebKeyProvider;
    }

    public async Task<ExportSigningKeysResponse> Handle(ExportSigningKeysRequest request, CancellationToken cancellationToken)
    {
        // An unset flag means true, so expired keys are exported unless the caller passes false.
        var includeExpiredKeys = request.IncludeExpiredKeys.GetValueOrDefault(true);

        // A blank issuer skips the URI check and is passed to the provider unchanged. A non-blank
        // one must parse as an absolute URI, so a bare host name without a scheme is rejected.
        if (!string.IsNullOrWhiteSpace(request.Issuer) && !Uri.IsWellFormedUriString(request.Issuer, UriKind.Absolute))
        {
            throw new DomainException("The issuer must be a valid absolute URI.");
        }

        var openIdConfiguration = openIdConfigurationProvider.GetOpenIdConfiguration(request.Issuer);

        // Each key from the provider is rebuilt from its exponent, id, type and modulus, with use
        // fixed to sig, before conversion to the message contract.
        var jsonWebKeyCollection = new JsonWebKeyCollection(jsonWebKeyProvider.GetKeysForValidation(includeExpiredKeys)
                                                                               .Select(jwk => new Infrastructure.Signing.JsonWebKey(jwk.E, jwk.Kid, jwk.Kty, jwk.N, "sig")
                                                                                              .ToJsonWebKeyMessageContract())
                                                                               .ToList());

        var openIdConfigJson = GetJsonString(openIdConfiguration.ToGetOpenIdConfigurationResponse());
        var jwksJson = GetJsonString(jsonWebKeyCollection);

        var archiveBytes = await CreateSigningKeysArchive(openIdConfigJson, jwksJson, cancellationToken);

        // A UTC stamp of the form yyyyMMdd-HHmmss makes names sort by export time; two exports
        // within the same second get the same name.
        var dateTime = clock.GetUtcTime().DateTime.ToString("yyyyMMdd-HHmmss");
        var fileName = $"octopus-signing-keys-export-{dateTime}.zip";

        return new ExportSigningKeysResponse(archiveBytes, fileName);
    }

    /// <summary>
    /// Writes content through ApiContractSerializer into a StringWriter and returns the text. It
    /// serves both the discovery document and the key set, so the two share one JSON format.
    /// </summary>
    string GetJsonString<T>(T content)
    {
        using (var openIdConfigurationStringWriter = new StringWriter())
        {
            // Serialize using our internal message contract serializer to be middle version compatible, then put it in an archive file.
            apiContractSerializer.Serialize(openIdConfigurationStringWriter, content);
            var openIdConfigJson = openIdConfigurationStringWriter.ToString();
            return openIdConfigJson;
        }
    }

    static async Task<byte[]> CreateSigningKeysArchive(string openIdConfigurationJson, string jwksJson, CancellationToken cancellationToken)
    {
        using var memoryStream = new MemoryStream();

        // leaveOpen is true so that disposing the archive, which writes the zip's central
        // directory, leaves memoryStream usable. ToArray must come after this block, or the bytes
        // would lack that directory.
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
        {
            // Each entry stream is disposed before the next entry is created, because a ZipArchive
            // in Create mode allows only one entry to be open for writing at a time.
            await using (var openIdConfigStream = await archive.CreateEntry(OidcCongigJsonFileName, CompressionLevel.Optimal).OpenAsync(cancellationToken))
            {
                // Encoding.UTF8 makes the writer start each entry with a UTF-8 byte-order mark.
                await using var writer = new StreamWriter(openIdConfigStream, Encoding.UTF8);
                await writer.WriteAsync(openIdConfigurationJson);
            }

            await using (var jwksStream = await archive.CreateEntry(JwksJsonFileName, CompressionLevel.Optimal).OpenAsync(cancellationToken))
            {
                await using var writer = new StreamWriter(jwksStream, Encoding.UTF8);
                await writer.WriteAsync(jwksJson);
            }
        }

        var archiveBytes = memoryStream.ToArray();
        return archiveBytes;
    }
}
