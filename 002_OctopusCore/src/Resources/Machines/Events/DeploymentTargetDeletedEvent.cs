/*
 * Event for a deleted deployment target that carries the machine resource and the reason it was
 * removed, plus a helper that turns the reason into display text.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Machines.Events;

[MessageContract]
public class DeploymentTargetDeletedEvent : IEvent
{
    /// <summary>
    /// Neither value is checked for null; both are stored as given.
    /// </summary>
    public DeploymentTargetDeletedEvent(MachineResource machine, DeploymentTargetDeletionReason reason)
    {
        this.Machine = machine;
        this.Reason = reason;
    }

    [Required]
    public MachineResource Machine { get; }

    [Required]
    public DeploymentTargetDeletionReason Reason { get; }
}

public enum DeploymentTargetDeletionReason
{
    Unspecified = 0, // This should always be first, so everything that does not set a reason, becomes unspecified when deserialized.
    Api,
    Script,
    DynamicInfrastructureLifecycleManagement
}

public static class DeploymentTargetDeletionReasonExtensionMethods
{
    /// <summary>
    /// Maps each named reason to text. Unspecified, or any undeclared numeric value, falls to the
    /// default arm and throws ArgumentOutOfRangeException, so displaying an unset reason throws.
    /// </summary>
    public static string ToDisplayString(this DeploymentTargetDeletionReason reason) =>
        reason switch
        {
            DeploymentTargetDeletionReason.Api => "Api",
            DeploymentTargetDeletionReason.Script => "Script",
            DeploymentTargetDeletionReason.DynamicInfrastructureLifecycleManagement => "Dynamic infrastructure lifecycle management",
            _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
        };
}
