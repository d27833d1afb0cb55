namespace CalvaDor.Extensibility.Authentication.Extensions;

/// <summary>
/// The ids of the external security groups a provider found for a user.
/// </summary>
public class ExternalGroupResult
{
    public ExternalGroupResult(IEnumerable<string>? groupIds)
    {
        GroupIds = groupIds;
    }

    public IEnumerable<string>? GroupIds { get; }
}
