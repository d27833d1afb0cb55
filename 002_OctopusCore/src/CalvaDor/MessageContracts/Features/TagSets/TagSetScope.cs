using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.TagSets;

/// <summary>
/// What the tags of a tag set may be put on (tenants, targets, projects, ...), by name, compared
/// without regard to case. <see cref="TagSetScopes"/> holds the known scopes.
/// </summary>
public class TagSetScope : CaseInsensitiveStringTinyType
{
    public TagSetScope(string value) : base(value)
    {
    }
}

/// <summary>
/// The scopes a tag set can have.
/// </summary>
public static class TagSetScopes
{
    public static readonly TagSetScope Tenant = new("Tenant");
    public static readonly TagSetScope Target = new("Target");
    public static readonly TagSetScope Project = new("Project");
    public static readonly TagSetScope Runbook = new("Runbook");
    public static readonly TagSetScope Environment = new("Environment");

    public static readonly TagSetScope[] All = [Tenant, Target, Project, Runbook, Environment];
}
