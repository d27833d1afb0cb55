/*
 * Reads metadata.json out of a zipped step package and turns it into step or deployment-target
 * metadata. ReadPackageMetadata locates the entry, reads its text, parses it as JSON and hands it
 * to DeserializeMetadata. DeserializeMetadata dispatches on the "type" property. Problems found
 * there, including serializer and validation exceptions, come back as failed results instead of
 * throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using Octopus.Diagnostics;
using Octopus.Versioning.Semver;
using SharpCompress.Archives.Zip;

namespace Octopus.Core.StepPackages;

public class StepPackageMetadataReader
{
    const string MetadataFilename = "metadata.json";

    /// <summary>
    /// Replace makes the serializer assign new collections instead of adding into existing ones. As
    /// a result, JSON apiVersions replace the shared default dictionary rather than being merged
    /// into it. OctopusVersionConverter handles the IVersion properties.
    /// </summary>
    public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = new List<JsonConverter>
        {
            new OctopusVersionConverter()
        }
    });

    public virtual async Task<IResult<IStepPackageMetadata>> ReadPackageMetadata(Stream packageContent, CancellationToken cancellationToken = default)
    {
        using var stepPackageArchive = (ZipArchive)ZipArchive.OpenArchive(packageContent);
        // Matches any entry path ending in metadata.json, at any depth and in any case. More than
        // one match makes SingleOrDefault throw instead of returning a failed result.
        var metadataEntry = stepPackageArchive.Entries.SingleOrDefault(x => x.Key != null && x.Key.EndsWith(MetadataFilename, StringComparison.OrdinalIgnoreCase));

        if (metadataEntry is null)
        {
            return Result<IStepPackageMetadata>.Failed("Cannot find metadata file (metadata.json) in package");
        }

        await using var metadataEntryStream = await metadataEntry.OpenEntryStreamAsync(cancellationToken);
        using var reader = new StreamReader(metadataEntryStream);
        var jsonMetadata = await reader.ReadToEndAsync(cancellationToken);

        // JObject.Parse sits outside DeserializeMetadata's try, so malformed JSON throws rather
        // than returning a failure.
        return DeserializeMetadata(JObject.Parse(jsonMetadata));
    }

    public virtual IResult<IStepPackageMetadata> DeserializeMetadata(JObject metadataObject)
    {
        if (!metadataObject.ContainsKey("type"))
        {
            return Result<IStepPackageMetadata>.Failed("Metadata did not contain required 'type' property");
        }

        try
        {
            switch (metadataObject["type"]?.Value<string>())
            {
                case "step":
                    var stepMetadata = metadataObject.ToObject<DeploymentStepMetadata>(Serializer);
                    // Only step metadata is validated; an exception from Validate is caught below
                    // and becomes a failed result.
                    stepMetadata?.Validate();
                    return Result<IStepPackageMetadata>.Success(stepMetadata);
                case "deployment-target":
                    return Result<IStepPackageMetadata>.Success(metadataObject.ToObject<DeploymentTargetMetadata>(Serializer));
                default:
                    return Result<IStepPackageMetadata>.Failed(
                        "Metadata file (metadata.json) 'type' property did not contain a supported value. Supported values are 'step', and 'deployment-target'");
            }
        }
        catch (Exception e)
        {
            // Errors such as a missing JsonRequired property or an unsupported launcher end up
            // here, with the exception message as the failure text.
            return Result<IStepPackageMetadata>.Failed(e.Message);
        }
    }
}
