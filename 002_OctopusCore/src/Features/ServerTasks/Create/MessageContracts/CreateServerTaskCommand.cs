/*
 * Defines the command that asks for a built-in server task to be created, carrying its name,
 * description, optional arguments, space and queue timing. Validate restricts the name to tasks
 * users may queue and rejects a space on system tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ServerTasks.Create.MessageContracts;

[MessageContract]
public class CreateServerTaskCommand :
    ICommand<CreateServerTaskCommand, CreateServerTaskResponse>,
    IValidatableObject,
    INamedServerTaskCommand
{
    protected CreateServerTaskCommand() {}
    public CreateServerTaskCommand(string name, string description)
    {
        Name = name;
        Description = description;
    }

    /// <summary>
    /// Argument keys are matched without regard to case, so "Foo" and "foo" address the same entry.
    /// </summary>
    [Optional]
    public Dictionary<string, object> Arguments { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// DateTimeOffset.MinValue is the value when no queue time is given, and only this type or a
    /// subclass can change it.
    /// </summary>
    [Optional]
    public DateTimeOffset QueueTime { get; protected set; } = DateTimeOffset.MinValue;

    [Optional]
    public SpaceId SpaceId { get; set; }

    [Required]
    public string Name { get; set; }

    [Required(AllowEmptyStrings = true)]
    public string Description { get; set; }

    [Optional]
    public DateTimeOffset? QueueTimeExpiry { get; set; }

    /// <summary>
    /// The two checks run independently, so one name can yield both results at once: a system task
    /// that users cannot queue, sent with a SpaceId.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        if (!BuiltInTasks.TasksThatCanBeQueuedByUsers().Contains(Name))
        {
            yield return new ValidationResult($"The task name must be one of: {string.Join(", ", BuiltInTasks.TasksThatCanBeQueuedByUsers())}");
        }

        if (BuiltInTasks.SystemTasks().Contains(Name) && SpaceId != null)
        {
            yield return new ValidationResult($"'{Name}' is a system task and hence it cannot be scoped to a space.");
        }
    }
}
