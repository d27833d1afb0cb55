/*
 * Produces a hashed id string for a user.
 */
using Octopus.Data.Model.User;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;

public interface IEndUserIdGenerator
{
    string GenerateHashedId(IUser user);
}
