/*
 * Carries one process template parameter to clients: its name, label, help text, whether it is
 * optional, display settings keyed by string, and its values, each with a scope.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts;

public class ProcessTemplateParameterResource(
    string name,
    string label,
    string helpText,
    bool isOptional,
    IDictionary<string, string> displaySettings,
    IList<TemplateParameterValueResource> values)
{
    public string Name { get; set; } = name;
    public string Label { get; set; } = label;
    public string HelpText { get; set; } = helpText;
    public bool IsOptional { get; set; } = isOptional;
    public IDictionary<string, string> DisplaySettings { get; set; } = displaySettings;
    public IList<TemplateParameterValueResource> Values { get; set; } = values;
}
