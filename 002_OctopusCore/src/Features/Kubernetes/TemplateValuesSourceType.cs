/*
 * Where template values come from. Unknown is zero, the default value.
 */
namespace Octopus.Core.Features.Kubernetes;

public enum TemplateValuesSourceType
{
    Unknown = 0,
    GitRepository = 1,
    Chart = 2,
    Package = 3,
    KeyValues = 4,
    InlineYaml = 5
}
