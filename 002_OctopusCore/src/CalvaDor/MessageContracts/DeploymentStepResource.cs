using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Resources;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A step of a process as the API carries it: when it runs, how its packages are acquired, its
/// properties and its actions in order.
/// </summary>
public class DeploymentStepResource : ProcessElementResource
{
    public DeploymentStepResource() : base(string.Empty)
    {
        Type = ProcessElementType.Step;
    }

    public DeploymentStepPackageRequirement PackageRequirement { get; set; }

    public DeploymentStepCondition Condition { get; set; }

    public DeploymentStepStartTrigger StartTrigger { get; set; }

    public IDictionary<string, PropertyValueResource> Properties { get; } = new Dictionary<string, PropertyValueResource>();

    public List<DeploymentActionResource> Actions { get; } = new();
}
