/*
 * Names completion outcomes, including a cancellation that does not raise the cancelled deployment
 * event.
 */
namespace CalvaDor.ExecutionsV2;

public enum CompletionType
{
    Completed,
    Cancelled,
    Failed,
    CancelledButDoNotRaiseCancelledDeploymentEvent
}
