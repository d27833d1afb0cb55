namespace Octopus.Core.Resources.Tasks;

/// <summary>
/// A status message shown against a server task. Category is the name of the message category
/// (Info, Warning, Error or Wait).
/// </summary>
public class ServerTaskStatusMessageResource
{
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string Category { get; set; } = default!;
}
