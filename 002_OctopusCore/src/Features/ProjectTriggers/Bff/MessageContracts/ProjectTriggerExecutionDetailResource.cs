/*
 * Defines the abstract base for trigger execution details and the type tag each subclass reports,
 * a case-insensitive string tiny type with FeedTrigger and GitTrigger values.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;

public class ProjectTriggerExecutionDetailResourceType : CaseInsensitiveStringTinyType
{
    public ProjectTriggerExecutionDetailResourceType(string value) : base(value)
    {
    }

    /// <summary>
    /// Each access builds a new instance rather than returning a shared one.
    /// </summary>
    public static ProjectTriggerExecutionDetailResourceType FeedTrigger => new ProjectTriggerExecutionDetailResourceType("FeedTrigger");
    public static ProjectTriggerExecutionDetailResourceType GitTrigger => new ProjectTriggerExecutionDetailResourceType("GitTrigger");
}

public abstract class ProjectTriggerExecutionDetailResource
{
    public abstract ProjectTriggerExecutionDetailResourceType Type { get; }
}
