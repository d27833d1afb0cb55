/*
 * Parses one Kubernetes manifest written in YAML into its kind, API group, version, name and
 * namespace, and returns the root mapping node too. ParseManifest first calls GetManifestRootNode,
 * which loads the YAML and requires exactly one document whose root is a mapping. It then calls
 * ParseResourceDetails, which reads the fields and splits apiVersion through ParseApiVersion.
 * ParsePodManifest builds on ParseManifest and also reads container names and restart counts from
 * status.containerStatuses. Failures reach callers as ManifestParserException, with YAML or lookup
 * errors kept as the inner exception.
 */
using System.IO;
using Octopus.Core.Model.Kubernetes;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes;

public static class ManifestParser
{
    private const string PodManifestSpecKey = "spec";
    private const string PodManifestContainersKey = "containers";
    private const string PodManifestContainerNameKey = "name";
    
    private const string PodManifestStatusKey = "status";
    private const string PodManifestContainerStatusesKey = "containerStatuses";
    private const string PodManifestContainerStatusNameKey = "name";
    private const string PodManifestRestartCountKey = "restartCount";

    public record ContainerDetails(string Name, int RestartCount);

    public static (KubernetesResourceDetails resource, YamlMappingNode rootNode) ParseManifest(ManifestWithSensitiveValues manifest, string? defaultNamespace)
    {
        if (manifest == null)
            throw new ManifestParserException("Could not parse manifest, the manifest is null");

        var rootNode = GetManifestRootNode(manifest.Value);

        return (ParseResourceDetails(rootNode, defaultNamespace), rootNode);
    }

    public static (KubernetesResourceDetails resource, List<ContainerDetails> containers) ParsePodManifest(ManifestWithSensitiveValues manifest)
    {
        // The default namespace is null, so a pod manifest without metadata.namespace yields a
        // null namespace.
        var (resource, rootNode) = ParseManifest(manifest, null);
        
        if (!resource.GroupVersionKind.IsKubernetesPod())
            throw new ManifestParserException($"Could not parse pod manifest, the manifest is resource kind {resource.Kind}");
        
        // A missing status or containerStatuses key gives an empty list. A missing or non-integer
        // restartCount becomes 0: "restartCount: 3" gives 3, and an absent key gives 0.
        var containers = rootNode.GetChildNodeIfExists<YamlMappingNode>(PodManifestStatusKey)?
           .GetChildNodeIfExists<YamlSequenceNode>(PodManifestContainerStatusesKey)
           ?.Children
           .Cast<YamlMappingNode>()
           .WhereNotNull()
           .Select(x =>
            {
                var restartCountString = x.TryGetChildScalarValueIfExists(PodManifestRestartCountKey);
                return new ContainerDetails(x.GetChildScalarValue("name"),
                    int.TryParse(restartCountString, out var restartCount)
                        ? restartCount
                        : 0);
            })
           .ToList()
            ?? new List<ContainerDetails>();

        return (resource, containers);
    }

    private static KubernetesResourceDetails ParseResourceDetails(YamlMappingNode rootNode, string? defaultNamespace)
    {
        try
        {
            var kind = rootNode.GetChildScalarValue("kind");
            var (group, version) = ParseApiVersion(rootNode.GetChildScalarValue("apiVersion"));
            var metadataNode = rootNode.GetChildNode<YamlMappingNode>("metadata");
            var name = metadataNode.GetChildScalarValue("name");
            
            // An explicit metadata.namespace wins over the default. With no namespace key and
            // default "staging", the result is "staging".
            var @namespace = metadataNode.GetChildNodeIfExists<YamlScalarNode>("namespace")?.Value
                ?? defaultNamespace;
            return new KubernetesResourceDetails(name, @namespace, group, version, kind);
        }
        catch (Exception e) when (e is not ManifestParserException)
        {
            throw new ManifestParserException("Could not parse manifest", e);
        }
    }

    private static YamlMappingNode GetManifestRootNode(string manifest)
    {
        var yaml = new YamlStream();

        try
        {
            using (var sr = new StringReader(manifest))
                yaml.Load(sr);
        }
        catch (YamlException e)
        {
            throw new ManifestParserException("Could not parse manifest", e);
        }

        // A stream of several documents separated by "---" is rejected. Callers get exactly one
        // resource per manifest.
        if (yaml.Documents.Count > 1)
            throw new ManifestParserException("Could not parse manifest, there is more than one document present");

        if (yaml.Documents.Count == 0)
            throw new ManifestParserException("Could not parse manifest, the manifest is empty");

        // A root that is a scalar or a sequence fails here, because ParseResourceDetails needs
        // keyed lookups.
        if (yaml.Documents.Single().RootNode is not YamlMappingNode rootNode)
            throw new ManifestParserException("Could not parse manifest, the manifest is invalid");

        return rootNode;
    }

    private static (string Group, string Version) ParseApiVersion(string apiVersion)
    {
        // "apps/v1" gives ("apps", "v1"), and "v1" gives ("", "v1"), the empty group used by core
        // resources. "a/b/c" has three parts and throws.
        var apiVersionParts = apiVersion.Split("/");
        return apiVersionParts.Length switch
        {
            2 => (apiVersionParts[0], apiVersionParts[1]),
            1 => (string.Empty, apiVersion),
            _ => throw new ManifestParserException($"Manifest contains invalid apiVersion '{apiVersion}'")
        };
    }
}

/// <summary>
/// Callers catch this one type for every parse failure. The two-argument constructor keeps the
/// underlying YAML or lookup error as InnerException.
/// </summary>
public class ManifestParserException : Exception
{
    public ManifestParserException(string message) : base(message)
    {
    }

    public ManifestParserException(string message, Exception inner) : base(message, inner)
    {
    }
}
