using System.Collections.Generic;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A parameter of a step template, project or variable set template as the API carries it: its
/// name, label, help, default value and the display settings that say how it is edited.
/// </summary>
public class ActionTemplateParameterResource
{
    public string Id { get; set; } = default!;

    public string Name { get; set; } = default!;

    public string? Label { get; set; }

    public string? HelpText { get; set; }

    public PropertyValueResource? DefaultValue { get; set; }

    public IDictionary<string, string> DisplaySettings { get; set; } = new Dictionary<string, string>();
}
