namespace CalvaDor.MessageContracts;

/// <summary>
/// One element of a deployment or runbook process: a step or the use of a process template,
/// told apart by <see cref="Type"/>.
/// </summary>
public abstract class ProcessElementResource
{
    protected ProcessElementResource(string name)
    {
        Name = name;
    }

    public string Id { get; set; } = default!;

    public string Name { get; set; }

    public string Slug { get; set; } = default!;

    public ProcessElementType Type { get; set; } = ProcessElementType.Step;
}
