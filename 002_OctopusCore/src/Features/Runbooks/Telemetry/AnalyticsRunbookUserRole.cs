/*
 * Names the two roles, Producer and Consumer, that runbook analytics can give to a user.
 */
namespace Octopus.Core.Features.Runbooks.Telemetry;

public enum AnalyticsRunbookUserRole
{
    Producer,
    Consumer
}
