/*
 * Resource that pairs an environment with a release, its task state and its version string, and is
 * marked Experimental. Tenant and completion time are optional and left unset by the public
 * constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Releases.MessageContracts;

[Experimental]
[MessageContract]
public class LatestReleaseResource : Resource
{
    public LatestReleaseResource(DeploymentEnvironmentId environmentId, ReleaseId releaseId, TaskState state,
        string releaseVersion)
    {
        EnvironmentId = environmentId;
        ReleaseId = releaseId;
        State = state;
        ReleaseVersion = releaseVersion;
    }

    protected LatestReleaseResource()
    {
    }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    /// <summary>
    /// Non-nullable type with a null! default, so it holds null unless assigned after construction.
    /// </summary>
    [Optional]
    public TenantId TenantId { get; set; } = null!;

    [Required]
    public TaskState State { get; set; }

    [Required]
    public string ReleaseVersion { get; set; } = null!;

    /// <summary>
    /// Nullable, so null means no completion time is set on this resource; nothing here ties it to
    /// State.
    /// </summary>
    [Optional]
    public DateTimeOffset? CompletedTime { get; set; }
}
