namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// A requested name that matched no target.
/// </summary>
public class NotFoundName
{
    public NotFoundName(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
