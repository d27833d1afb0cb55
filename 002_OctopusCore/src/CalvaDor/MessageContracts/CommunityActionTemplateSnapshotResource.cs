namespace CalvaDor.MessageContracts;

/// <summary>
/// The community action template an action was made from, as the API carries it: the template's
/// id, the version taken and the parameters it had then.
/// </summary>
public class CommunityActionTemplateSnapshotResource
{
    public string Id { get; set; } = default!;

    public int Version { get; set; }

    public ActionTemplateParameterResource[] Parameters { get; set; } = System.Array.Empty<ActionTemplateParameterResource>();
}
