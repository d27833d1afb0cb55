/*
 * Checks that normalizing a Secret manifest moves a stringData key into data, replacing the data
 * value already held under that key. Normalizing then removes stringData, changing the parsed YAML
 * tree in place.
 */
using Octopus.Core.Features.Kubernetes.ManifestSanitizers;
using YamlDotNet.RepresentationModel;

namespace Octopus.Tests.Core.Kubernetes;

public class KubernetesSecretManifestNormalizerTests
{
    [Fact]
    public void A_string_data_key_also_in_data_overwrites_the_data_entry()
    {
        var yaml = new YamlStream();
        yaml.Load(new StringReader("apiVersion: v1\nkind: Secret\nmetadata:\n  name: app\ndata:\n  password: b2xk\nstringData:\n  password: abc\n"));
        var manifest = (YamlMappingNode)yaml.Documents.Single().RootNode;

        new KubernetesSecretManifestNormalizer().Normalize(manifest);

        var data = (YamlMappingNode)manifest["data"];
        // The expected value differs from the original data value, which shows that the stringData
        // entry won.
        Assert.Equal("YWJj", ((YamlScalarNode)data["password"]).Value);
        Assert.False(manifest.Children.ContainsKey("stringData"));
    }
}
