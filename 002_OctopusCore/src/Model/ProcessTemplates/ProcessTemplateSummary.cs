/*
 * Holds a process template's identifier, name, optional description and icon as a persistable
 * summary. The parameterless constructor leaves every property at its default, so Name stays null
 * until it is set.
 */
using Octopus.Core.Model.Icons;
using Octopus.Data.Model;

namespace Octopus.Core.Model.ProcessTemplates;

public class ProcessTemplateSummary : IId<ProcessTemplateIdentifier>, ICanBePersisted
{
    public ProcessTemplateSummary(ProcessTemplateIdentifier id, string name, string? description = null, Icon? icon = null)
    {
        Id = id;
        Name = name;
        Description = description;
        Icon = icon;
    }

    public ProcessTemplateSummary() { }

    public ProcessTemplateIdentifier Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public Icon? Icon { get; set; }
}
