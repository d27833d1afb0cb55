using System.Linq;
using System.Text.RegularExpressions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octostache;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

/// <summary>
/// One image path from an application's image-replace-paths annotation, resolved against the Helm
/// values. The path is either the dot path of a node holding a whole image reference
/// ("image.reference"), or a template of such paths ("#{image.repository}:#{image.tag}"). When the
/// template ends in a tag token, the tag is written back to that token's node on its own;
/// otherwise the node at TagPath holds the whole reference.
/// </summary>
public class TemplatedImagePath
{
    static readonly Regex Token = new(@"#\{\s*([^}]+?)\s*\}", RegexOptions.Compiled);
    static readonly Regex TrailingTagToken = new(@":#\{\s*([^}]+?)\s*\}$", RegexOptions.Compiled);

    TemplatedImagePath(ContainerImageReference imageReference, string tagPath, bool tagIsTemplateToken)
    {
        ImageReference = imageReference;
        TagPath = tagPath;
        TagIsTemplateToken = tagIsTemplateToken;
    }

    public ContainerImageReference ImageReference { get; }
    public string TagPath { get; }
    public bool TagIsTemplateToken { get; }

    public static TemplatedImagePath Parse(string imagePath, VariableDictionary helmValues, string defaultClusterRegistry)
    {
        var path = imagePath.Trim();
        var tokens = Token.Matches(path).Select(m => m.Groups[1].Value).ToArray();

        if (tokens.Length == 0)
        {
            var reference = helmValues.Get(path);
            if (string.IsNullOrWhiteSpace(reference))
                throw new InvalidHelmImageReplaceAnnotationsException($"The image path '{path}' does not name a value in the Helm values file.");

            return new TemplatedImagePath(ContainerImageReference.FromReferenceString(reference, defaultClusterRegistry), path, false);
        }

        var missing = tokens.Where(t => string.IsNullOrWhiteSpace(helmValues.Get(t))).ToArray();
        if (missing.Length > 0)
            throw new InvalidHelmImageReplaceAnnotationsException($"The image path '{path}' refers to {string.Join(", ", missing.Select(m => $"'{m}'"))}, which the Helm values file does not hold.");

        var resolved = Token.Replace(path, m => helmValues.Get(m.Groups[1].Value)!);
        var imageReference = ContainerImageReference.FromReferenceString(resolved, defaultClusterRegistry);

        var trailingTag = TrailingTagToken.Match(path);
        if (trailingTag.Success)
            return new TemplatedImagePath(imageReference, trailingTag.Groups[1].Value, true);

        if (tokens.Length == 1 && Token.Match(path).Value == path)
            return new TemplatedImagePath(imageReference, tokens[0], false);

        throw new InvalidHelmImageReplaceAnnotationsException($"The image path '{path}' must end in a tag token (':#{{path}}') or be a single token naming a whole image reference.");
    }
}
