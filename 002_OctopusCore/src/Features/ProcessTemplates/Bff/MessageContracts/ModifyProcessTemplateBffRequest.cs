/*
 * Command that modifies a process template named by its identifier, supplying a name, an optional
 * description and icon, steps, parameters and an optional change description. The file also
 * declares a parameter resource and a parameter value resource. However, the command's Parameters
 * list uses the type of the same name from the MessageContracts namespace, fully qualified so it
 * does not bind to the one declared here.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Icons;
using Octopus.Variables;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ModifyProcessTemplateBffCommand :
    ICommand<ModifyProcessTemplateBffCommand, ModifyProcessTemplateBffResponse>
{
    protected ModifyProcessTemplateBffCommand()
    {
    }

    public ModifyProcessTemplateBffCommand(ProcessTemplateIdentifier id, string name, string? description, IconResource? icon, IList<DeploymentStepResource>? steps, string? changeDescription, IList<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource>? parameters)
    {
        Id = id;
        Name = name;
        Description = description;
        Icon = icon;
        ChangeDescription = changeDescription;
        // Null steps or parameters become empty lists, so handlers can iterate them without null
        // checks. As a result, a caller passing null sends the same thing as one passing an empty
        // list.
        Steps = steps ?? new List<DeploymentStepResource>();
        Parameters = parameters ?? new List<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource>();
    }

    [Required]
    public ProcessTemplateIdentifier Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Optional]
    public string? Description { get; set; }

    [Optional]
    public IconResource? Icon { get; set; }

    [Required]
    public IList<DeploymentStepResource> Steps { get; set; }

    [Required]
    public IList<Core.Features.ProcessTemplates.MessageContracts.ProcessTemplateParameterResource> Parameters { get; set; }

    [Optional]
    public string? ChangeDescription { get; set; }
}

/// <summary>
/// Primary-constructor class whose HelpText and DisplaySettings properties are declared nullable,
/// although their constructor parameters are not.
/// </summary>
public class ProcessTemplateParameterResource(
    string name,
    string label,
    string helpText,
    IDictionary<string, string> displaySettings,
    IList<ProcessTemplateParameterValueResource> values)
{
    public string Name { get; set; } = name;

    public IList<ProcessTemplateParameterValueResource> Values { get; set; } = values;
    public string Label { get; set; } = label;
    public string? HelpText { get; set; } = helpText;

    public IDictionary<string, string>? DisplaySettings { get; set; } = displaySettings;
}

public class ProcessTemplateParameterValueResource(string? value, ScopeSpecification scope)
{
    public string? Value { get; set; } = value;

    public ScopeSpecification Scope { get; set; } = scope;
}
