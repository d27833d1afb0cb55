/*
 * Event carrying the pushed commit and, when known, the project it belongs to. Both values are
 * fixed at construction because the properties have no setters, and ProjectId defaults to null.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts;

[MessageContract]
public class CommitPushedEvent : IEvent
{
    public CommitPushedEvent(GitCommit commitHash, ProjectId? projectId = null)
    {
        ProjectId = projectId;
        CommitHash = commitHash;
    }

    [Required]
    public GitCommit CommitHash { get; }

    [Optional]
    public ProjectId? ProjectId { get; }
}
