/*
 * Bridges parsed Helm YAML and Octostache. One helper loads every dot path with its value into a
 * VariableDictionary, and the other applies a single path edit to YAML text.
 */
using Octostache;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Helm;

public class HelmValuesEditor
{
    public static VariableDictionary GenerateVariableDictionary(HelmYamlParser parsedYaml)
    {
        var paths = parsedYaml.CreateDotPathsForNodes();
        var variableDictionary = new VariableDictionary();
        foreach (var path in paths)
        {
            var value = parsedYaml.GetValueAtPath(path);
            variableDictionary.Set(path, value);
        }

        return variableDictionary;
    }

    /// <summary>
    /// Each call reparses the whole text, so a series of edits costs one parse per edit.
    /// </summary>
    public static string UpdateNodeValue(string yamlContent, string path, string newValue)
    {
        var parsedYaml = new HelmYamlParser(yamlContent);
        var updatedYaml = parsedYaml.UpdateContentForPath(path, newValue);
        return updatedYaml;
    }
}
