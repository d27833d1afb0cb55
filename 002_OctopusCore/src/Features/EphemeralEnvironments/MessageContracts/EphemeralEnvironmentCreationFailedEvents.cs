/*
 * Holds a failure-search start time and an optional latest-failure timestamp, which may be null.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
public record EphemeralEnvironmentCreationFailedEvents(
    DateTimeOffset FailureSearchStartDate,
    DateTimeOffset? LastFailureEvent);
