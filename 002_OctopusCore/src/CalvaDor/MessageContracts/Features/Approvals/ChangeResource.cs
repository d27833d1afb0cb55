namespace CalvaDor.MessageContracts.Features.Approvals;

/// <summary>
/// The change request an approval tracks, as the API returns it. State is the approval state's
/// name; Self links to the change in the provider's system and is null where there is none.
/// </summary>
public class ChangeResource
{
    public ChangeResource(string id, string description, string state)
    {
        Id = id;
        Description = description;
        State = state;
    }

    public string Id { get; }

    public string Description { get; }

    public string State { get; }

    public string? Number { get; set; }

    public bool Active { get; set; }

    public string? Type { get; set; }

    public Uri? Self { get; set; }
}
