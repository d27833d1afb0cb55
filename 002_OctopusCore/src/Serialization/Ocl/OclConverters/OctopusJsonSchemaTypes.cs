/*
 * Replaces a JSON schema marked with one of three extension properties by a schema inferred from
 * sample JSON for a container image, Git or package reference. The markers are checked in that
 * order, so the first present wins; a schema with none is returned unchanged.
 */
using NJsonSchema;
using Octopus.Core.StepPackages;

namespace Octopus.Core.Serialization.Ocl.OclConverters;

public static class OctopusJsonSchemaTypes
{
    public static JsonSchema GetExtendedOctopusSchema(JsonSchema schema)
    {
        if (schema.ContainsExtensionProperty("isContainerImageReference"))
            return ContainerImageReference();

        if (schema.ContainsExtensionProperty("isGitSourceReference"))
            return GitReference();

        if (schema.ContainsExtensionProperty("isPackageReference"))
            return PackageReference();

        return schema;
    }

    /// <summary>
    /// FromSampleJson infers property names and types from the sample, so the sample values only
    /// fix the types; for example, true for isAnonymous yields a boolean property.
    /// </summary>
    static JsonSchema ContainerImageReference() => JsonSchema.FromSampleJson(
        """
        {
            "imageName": "x",
            "feedId": "feedId",
            "referenceId": "xx"}
        """);

    static JsonSchema PackageReference() => JsonSchema.FromSampleJson(
        """
        {
            "referenceId": "x",
            "packageId": "packageId",
            "feedId": "feedId"}
        """);

    static JsonSchema GitReference() => JsonSchema.FromSampleJson(
        """
        {
                        "type": "external",
                        "defaultBranch": "main",
                        "gitCredential": "xx",
                        "isAnonymous": true,
                        "referenceId": "xx",
                        "url": "xx" }
        """);
}
