using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// The pre-filled form for a new runbook snapshot: a default name, the runbook and its process,
/// and the packages and Git resources to choose.
/// </summary>
public class RunbookSnapshotTemplateResource : Resource
{
    public string NextNameIncrement { get; set; } = default!;
    public string RunbookProcessId { get; set; } = default!;
    public string RunbookId { get; set; } = default!;
    public List<ReleaseTemplatePackage> Packages { get; set; } = new();
    public List<ReleaseTemplateGitResource> GitResources { get; set; } = new();
}
