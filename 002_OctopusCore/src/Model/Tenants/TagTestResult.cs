/*
 * Carries the result of a tag test; both constructors start MissingTags as an empty list, and the
 * second also sets IsMatched.
 */
namespace Octopus.Core.Model.Tenants;

public class TagTestResult
{
    public TagTestResult()
    {
        MissingTags = [];
    }

    public TagTestResult(bool isMatched) : this()
    {
        IsMatched = isMatched;
    }

    public bool IsMatched { get; set; }

    public string? Reason { get; set; }

    public List<string> MissingTags { get; set; }

    public bool IsDisabled { get; set; }
}
