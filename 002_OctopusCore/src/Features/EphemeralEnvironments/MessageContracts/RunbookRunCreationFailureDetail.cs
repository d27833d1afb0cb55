/*
 * Records when a runbook run could not be created, with an optional message.
 */
using System;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts
{
    public record RunbookRunCreationFailureDetail(
        DateTimeOffset Occurred,
        string? Message
    );
}
