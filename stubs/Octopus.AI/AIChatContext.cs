// Stand-in for the Octopus.AI library (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.AI;

/// <summary>Built by the server for a server task: what the assistant is told about the project.</summary>
public interface IAIChatContextFactory
{
    Task<AIChatProjectContext> GetProjectContextForServerTask(SpaceId spaceId, ServerTaskId serverTaskId, CancellationToken cancellationToken);
}

public class AIChatProjectContext
{
    public SpaceId? SpaceId { get; set; }
    public string? SpaceName { get; set; }
    public ProjectId? ProjectId { get; set; }
    public string? ProjectName { get; set; }
    public GitRef? GitRef { get; set; }
    public bool IsRunbookContext { get; set; }
    public string? RunbookName { get; set; }
    public List<DeploymentStepInfo> Steps { get; } = new();
}

public class DeploymentStepInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public List<DeploymentActionInfo> Actions { get; } = new();
}

public class DeploymentActionInfo
{
    public string Name { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
}

/// <summary>Gives the token that authenticates the server's calls to the AI proxy.</summary>
public interface IAIProxyTokenProvider
{
    Task<string> CreateToken(CancellationToken cancellationToken);
}
