/*
 * Counts SCIM API requests by kind (create, delete, get, modify and replace), with one increment
 * method for each.
 */
namespace Octopus.Core.Features.Scim.Metrics;

public interface IScimApiMetricCollector
{
    void IncrementCreateRequestCount();
    void IncrementDeleteRequestCount();
    void IncrementGetRequestCount();
    void IncrementModifyRequestCount();
    void IncrementReplaceRequestCount();
}
