/*
 * Reads the Helm step property that holds a JSON array of template values sources, turns it into
 * typed source objects, and answers questions about the Git sources that point at the project
 * repository. Every public query goes through ParseTemplateValuesSourcesFromProperties, which
 * reads the property and hands it to ParseTemplateValuesSourcesJson. That method deserializes
 * through the nested converter, drops invalid Git sources, and turns any failure into a logged
 * warning and an empty list. The converter picks the concrete class from each element's Type field
 * when reading, and writes enums as names when serializing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Variables;
using Serilog;

namespace Octopus.Core.Features.Steps;

/// <summary>
/// Parses template values sources from Helm step properties.
/// </summary>
public static class HelmTemplateValuesSourceParser
{
    /// <summary>
    /// Tags log events with this class as their source context; it is used only for the
    /// parse-failure warning.
    /// </summary>
    private static readonly ILogger Logger = Log.Logger.ForContext(typeof(HelmTemplateValuesSourceParser));

    // Property key
    const string TemplateValuesSourcesPropertyKey = "Octopus.Action.Helm.TemplateValuesSources";

    /// <summary>
    /// Determines if the project repository source is used for template values sources in the given action properties.
    /// </summary>
    public static bool UsesProjectRepository(PropertiesDictionary actionProperties) =>
        ParseTemplateValuesSourcesFromProperties(actionProperties)
            .OfType<GitRepositoryTemplateValuesSource>()
            .Any(s => s.GitRepositorySource == GitRepositorySource.Project);

    /// <summary>
    /// Gets the git dependency names for all project repository sources in the given action properties.
    /// </summary>
    public static IEnumerable<string> GetProjectRepositoryGitDependencyNames(PropertiesDictionary actionProperties) =>
        ParseTemplateValuesSourcesFromProperties(actionProperties)
            .OfType<GitRepositoryTemplateValuesSource>()
            .Where(s => s.GitRepositorySource == GitRepositorySource.Project)
            .Select(s => s.GitDependencyName)
            .Where(name => !string.IsNullOrWhiteSpace(name));

    /// <summary>
    /// Parses all file path filters from project repository sources in the given action properties.
    /// Splits by newlines.
    /// </summary>
    public static IEnumerable<string> GetProjectRepositoryFilePathFilters(this PropertiesDictionary actionProperties) =>
        ParseTemplateValuesSourcesFromProperties(actionProperties)
            .OfType<GitRepositoryTemplateValuesSource>()
            .Where(s => s.GitRepositorySource == GitRepositorySource.Project)
            .SelectMany(s => ParseFilePathFilters(s.ValuesFilePaths));

    /// <summary>
    /// Gets file path filters for a specific git dependency name.
    /// </summary>
    public static string[] GetFilePathFiltersForGitDependency(PropertiesDictionary actionProperties, string gitDependencyName)
    {
        // The dependency name is compared with ==, which is case-sensitive. When several project
        // sources share the name, only the first one's paths are used.
        var source = ParseTemplateValuesSourcesFromProperties(actionProperties)
            .OfType<GitRepositoryTemplateValuesSource>()
            .FirstOrDefault(s =>
                s.GitRepositorySource == GitRepositorySource.Project &&
                s.GitDependencyName == gitDependencyName);

        if (source == null)
        {
            return [];
        }

        return ParseFilePathFilters(source.ValuesFilePaths).ToArray();
    }

    private static IReadOnlyList<HelmTemplateValuesSource> ParseTemplateValuesSourcesFromProperties(PropertiesDictionary actionProperties)
    {
        // A missing key and a blank value both mean no sources, and no JSON parsing is attempted.
        if (!actionProperties.TryGetValue(TemplateValuesSourcesPropertyKey, out var propertyValue) ||
            string.IsNullOrWhiteSpace(propertyValue.Value))
        {
            return [];
        }

        return ParseTemplateValuesSourcesJson(propertyValue.Value);
    }

    /// <summary>
    /// Parses a JSON string of Helm template values sources into a list of strongly-typed HelmTemplateValuesSource objects.
    /// </summary>
    internal static IReadOnlyList<HelmTemplateValuesSource> ParseTemplateValuesSourcesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON null literal deserializes to null, which the ?? turns into an empty list.
            var sources = JsonConvert.DeserializeObject<List<HelmTemplateValuesSource>>(json, new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new HelmTemplateValuesSourceJsonConverter() }
            }) ?? [];

            return sources.Where(IsValidSource).ToArray();
        }
        catch (Exception ex)
        {
            // Any failure, including an unrecognised Type thrown by the converter, is logged with
            // the raw JSON and reported as no sources, so callers never see the exception.
            Logger.Warning(ex, "Failed to parse Helm template values sources JSON, falling back to empty array. JSON: {Json}", json);
            return [];
        }
    }

    /// <summary>
    /// A Git source counts only with a non-blank dependency name and a repository source other than
    /// Unknown; every other kind passes unchecked.
    /// </summary>
    static bool IsValidSource(HelmTemplateValuesSource source) =>
        source switch
        {
            GitRepositoryTemplateValuesSource gitSource =>
                !string.IsNullOrWhiteSpace(gitSource.GitDependencyName) &&
                gitSource.GitRepositorySource != GitRepositorySource.Unknown,
            _ => true
        };

    static IEnumerable<string> ParseFilePathFilters(string? valuesFilePaths)
    {
        if (string.IsNullOrWhiteSpace(valuesFilePaths))
        {
            return [];
        }

        // Each line of the stored paths becomes one filter.
        return valuesFilePaths.SplitByNewLines();
    }

    internal static string ConvertTemplateValuesSourcesToJson(IReadOnlyList<HelmTemplateValuesSource> templatesValuesSources)
    {
        // Writes through the same converter, so each element's Type comes out as a name that
        // ReadJson can match when the text is parsed again.
        return JsonConvert.SerializeObject(templatesValuesSources, new JsonSerializerSettings { Converters = new List<JsonConverter> { new HelmTemplateValuesSourceJsonConverter() } });
    }

    class HelmTemplateValuesSourceJsonConverter : JsonConverter<HelmTemplateValuesSource>
    {
        public override HelmTemplateValuesSource? ReadJson(JsonReader reader, Type objectType, HelmTemplateValuesSource? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Loading the whole element first lets the Type field be inspected before a concrete
            // class is chosen, then replayed into that class.
            var jObject = JObject.Load(reader);
            if (jObject["Type"] == null)
            {
                return null;
            }

            // Parsing ignores case, so "gitrepository" selects GitRepository. When parsing fails,
            // the result is ignored and type keeps its default value, leaving the switch below to
            // decide.
            Enum.TryParse(jObject["Type"]!.ToString(), true, out TemplateValuesSourceType type);

            HelmTemplateValuesSource source = type switch
            {
                TemplateValuesSourceType.Package => new PackageTemplateValuesSource(),
                TemplateValuesSourceType.GitRepository => new GitRepositoryTemplateValuesSource(),
                TemplateValuesSourceType.Chart => new ChartTemplateValuesSource(),
                TemplateValuesSourceType.KeyValues => new KeyValuesTemplateValuesSource(),
                TemplateValuesSourceType.InlineYaml => new InlineYamlTemplateValuesSource(),
                _ => throw new JsonSerializationException($"Error converting value {type} to type {typeof(TemplateValuesSourceType)}")
            };

            // Fills the settable properties from the buffered element; Type is computed by each
            // class and is not set from the JSON.
            serializer.Populate(jObject.CreateReader(), source);

            return source;
        }

        public override void WriteJson(JsonWriter writer, HelmTemplateValuesSource? value, JsonSerializer serializer)
        {
            if (value == null)
            {
                return;
            }

            //we handle this way because otherwise we would have a cycle with the JSON serializer
            var source = JsonConvert.SerializeObject(value, new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new TemplateValuesSourceTypeConverter(), new GitRepositorySourceTypeConverter() },
                Formatting = Newtonsoft.Json.Formatting.Indented
            });

            // The indented text is inserted into the output as is.
            writer.WriteRawValue(source);
        }

        // Converts the enum to a string when serializing to JSON so we can store readable type values in the database
        class TemplateValuesSourceTypeConverter : JsonConverter<TemplateValuesSourceType>
        {
            public override void WriteJson(JsonWriter writer, TemplateValuesSourceType value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            public override TemplateValuesSourceType ReadJson(JsonReader reader, Type objectType, TemplateValuesSourceType existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                // These converters are registered only in the writing settings above, so reading
                // never reaches this method.
                throw new NotSupportedException();
            }
        }

        class GitRepositorySourceTypeConverter : JsonConverter<GitRepositorySource>
        {
            public override void WriteJson(JsonWriter writer, GitRepositorySource value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToString());
            }

            public override GitRepositorySource ReadJson(JsonReader reader, Type objectType, GitRepositorySource existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
