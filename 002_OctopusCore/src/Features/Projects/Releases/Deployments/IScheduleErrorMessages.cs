/*
 * Supplies the three error texts that IScheduleValidator.ValidateSchedule receives from its
 * caller.
 */
namespace Octopus.Core.Features.Projects.Releases.Deployments;

public interface IScheduleErrorMessages
{
    string ScheduleInPastError { get; }
    string ScheduleMoreThan30DaysInFutureError { get; }
    string ScheduleWillExpireError { get; }
}
