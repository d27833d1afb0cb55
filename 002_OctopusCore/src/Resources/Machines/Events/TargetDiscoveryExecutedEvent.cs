using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Resources.Machines.Events;

/// <summary>
/// Records one target discovery run and the user who started it. The descriptive strings are
/// free-form and are not validated here.
/// </summary>
[MessageContract]
public class TargetDiscoveryExecutedEvent : IUserActionedEvent
{
    /// <summary>
    /// Neither id is checked, so both may be null or both may be set. Handlers should not assume
    /// exactly one is present. Note that deploymentId comes before runbookRunId, so keep the
    /// argument order when calling.
    /// </summary>
    public TargetDiscoveryExecutedEvent(DeploymentId deploymentId,
        RunbookRunId runbookRunId,
        string deploymentTargetType,
        string stepType,
        string cloudProvider,
        string authenticationMethod,
        UserId performedBy)
    {
        RunbookRunId = runbookRunId;
        DeploymentId = deploymentId;
        DeploymentTargetType = deploymentTargetType;
        StepType = stepType;
        CloudProvider = cloudProvider;
        AuthenticationMethod = authenticationMethod;
        PerformedBy = performedBy;
    }

    [Required]
    public UserId PerformedBy { get; }

    /// <summary>
    /// The deploymentId during which the target discovery was executed.
    ///
    /// This may be null if the target discovery was performed, outside
    /// the deployment process, such as via the run sample script.
    /// </summary>
    [Optional]
    public DeploymentId? DeploymentId { get; }

    /// <summary>
    /// The runbookRunId during which the target discovery was executed.
    ///
    /// This may be null if the target discovery was performed, outside
    /// the run book process, such as via the run sample script.
    /// </summary>
    [Optional]
    public RunbookRunId? RunbookRunId { get; }

    /// <summary>
    /// Specifies which type of deployment targets were discovered as part
    /// of the target discovery. Examples: Kubernetes, Ssh, WorkerPool
    /// </summary>
    [Required]
    public string DeploymentTargetType { get; }

    /// <summary>
    /// Specifies the type of step involved in the target discovery. Examples:
    /// Deploy Kubernetes Agent
    /// </summary>
    [Required]
    public string StepType { get; }

    /// <summary>
    /// Specifies the cloud provider used during the target discovery.
    /// Examples: AWS, None
    /// </summary>
    [Required]
    public string CloudProvider { get; }

    /// <summary>
    /// Specifies the authentication method used during the target
    /// discovery. Examples: AccessKey, CurrentEc2Instance
    /// </summary>
    [Required]
    public string AuthenticationMethod { get; }
}
