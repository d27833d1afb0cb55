/*
 * Checks that a manifest whose YAML cannot be parsed, here because a flow sequence is never
 * closed, is reported as a ManifestParserException.
 */
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using Octopus.Core.Features.Kubernetes;

namespace Octopus.Tests.Core.Kubernetes;

public class ManifestParserTests
{
    [Fact]
    public void A_manifest_that_is_not_valid_yaml_is_reported_as_a_manifest_parser_exception()
    {
        var manifest = new ManifestWithSensitiveValues("apiVersion: v1\nkind: Pod\nmetadata: [name: web");

        Assert.Throws<ManifestParserException>(() => ManifestParser.ParseManifest(manifest, null));
    }
}
