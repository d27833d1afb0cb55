/*
 * Defines the Helm template values sources stored on a step: an abstract base whose Type names the
 * kind, and one class per kind holding that kind's settings. The parser's converter picks the
 * subclass from Type when reading and fills its settable properties, while each class fixes its
 * own Type.
 */
using Octopus.Core.Features.Kubernetes;

namespace Octopus.Core.Features.Steps;

abstract internal class HelmTemplateValuesSource
{
    public abstract TemplateValuesSourceType Type { get; }
}

internal class PackageTemplateValuesSource : HelmTemplateValuesSource
{
    public override TemplateValuesSourceType Type => TemplateValuesSourceType.Package;
    public string PackageId { get; set; } = String.Empty;
    public string PackageName { get; set; } = String.Empty;
    public string ValuesFilePaths { get; set; } = String.Empty;
    public bool IsDeferred { get; set; }
    public string? PackageParameterName { get; set; }
}

internal class GitRepositoryTemplateValuesSource : HelmTemplateValuesSource
{
    public override TemplateValuesSourceType Type => TemplateValuesSourceType.GitRepository;
    public GitRepositorySource GitRepositorySource { get; set; }
    /// <summary>
    /// Unlike the other kinds, these two strings have no default, so they stay null when absent
    /// from the JSON. The parser rejects a blank dependency name and treats null paths as no
    /// filters.
    /// </summary>
    public string GitDependencyName { get; set; }
    public string ValuesFilePaths { get; set; }
}

internal class ChartTemplateValuesSource : HelmTemplateValuesSource
{
    public override TemplateValuesSourceType Type => TemplateValuesSourceType.Chart;
    public string ValuesFilePaths { get; set; } = String.Empty;
}

internal class KeyValuesTemplateValuesSource : HelmTemplateValuesSource
{
    public override TemplateValuesSourceType Type => TemplateValuesSourceType.KeyValues;
    public Dictionary<string, string> Value { get; set; } = new();
}

internal class InlineYamlTemplateValuesSource : HelmTemplateValuesSource
{
    public override TemplateValuesSourceType Type => TemplateValuesSourceType.InlineYaml;
    public string Value { get; set; } = string.Empty;
}
