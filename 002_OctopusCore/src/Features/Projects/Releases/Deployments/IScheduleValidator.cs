/*
 * Declares a check of an optional queue time and an optional expiry time, reported through a
 * ScheduleValidationResult.
 */
using System;

namespace Octopus.Core.Features.Projects.Releases.Deployments;

public interface IScheduleValidator
{
    ScheduleValidationResult ValidateSchedule(DateTimeOffset? queueTimeToValidate, DateTimeOffset? queueExpiryTimeToValidate, IScheduleErrorMessages errorMessages);
}
