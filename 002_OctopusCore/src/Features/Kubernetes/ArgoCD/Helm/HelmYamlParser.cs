using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

/// <summary>
/// Reads a Helm values file and addresses its scalar values by dot path ("image.tag", with
/// "[0]" for a list item). Updating a value rewrites only that value's text, so the rest of the
/// file keeps its layout and comments.
/// </summary>
public class HelmYamlParser
{
    readonly string content;
    readonly Dictionary<string, YamlScalarNode> scalarsByPath = new(StringComparer.Ordinal);

    public HelmYamlParser(string content)
    {
        this.content = content;

        var stream = new YamlStream();
        stream.Load(new StringReader(content));
        if (stream.Documents.Count > 0)
            Collect(stream.Documents[0].RootNode, null);
    }

    public IReadOnlyCollection<string> CreateDotPathsForNodes() => scalarsByPath.Keys.ToArray();

    /// <summary>
    /// The value at the path, or null when no scalar value lies there.
    /// </summary>
    public string? GetValueAtPath(string path)
        => scalarsByPath.TryGetValue(path, out var node) ? node.Value : null;

    /// <summary>
    /// Replaces the value at the path, keeping the quotes it was written with. An unknown path
    /// leaves the content as it is.
    /// </summary>
    public string UpdateContentForPath(string path, string newValue)
    {
        if (!scalarsByPath.TryGetValue(path, out var node))
            return content;

        var start = (int)node.Start.Index;
        var end = (int)node.End.Index;
        var replacement = node.Style switch
        {
            ScalarStyle.DoubleQuoted => "\"" + newValue.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            ScalarStyle.SingleQuoted => "'" + newValue.Replace("'", "''") + "'",
            _ => newValue
        };

        return content.Substring(0, start) + replacement + content.Substring(end);
    }

    void Collect(YamlNode node, string? path)
    {
        switch (node)
        {
            case YamlScalarNode scalar when path != null:
                scalarsByPath[path] = scalar;
                break;
            case YamlMappingNode mapping:
                foreach (var (key, value) in mapping.Children)
                {
                    if (key is YamlScalarNode { Value: not null } keyScalar)
                        Collect(value, path == null ? keyScalar.Value : $"{path}.{keyScalar.Value}");
                }
                break;
            case YamlSequenceNode sequence:
                for (var i = 0; i < sequence.Children.Count; i++)
                    Collect(sequence.Children[i], $"{path}[{i}]");
                break;
        }
    }
}
