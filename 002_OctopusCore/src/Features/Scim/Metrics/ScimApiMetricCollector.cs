/*
 * Counts SCIM API requests by kind of operation, using System.Diagnostics.Metrics counters. The
 * constructor builds five long counters from the given meter, one each for create, delete, get,
 * modify and replace. Each Increment method adds one to its own counter, so callers pick the
 * method that matches the request they served.
 */
using System.Diagnostics.Metrics;
using Octopus.Core.Diagnostics;
using Octopus.Core.Features.Scim._2._0;

namespace Octopus.Core.Features.Scim.Metrics
{
    public class ScimApiMetricCollector : IScimApiMetricCollector
    {
        private readonly Counter<long> createRequestCounter;
        private readonly Counter<long> deleteRequestCounter;
        private readonly Counter<long> getRequestCounter;
        private readonly Counter<long> modifyRequestCounter;
        private readonly Counter<long> replaceRequestCounter;

        public ScimApiMetricCollector(Meter meter)
        {
            // Local helper so all five counters share one naming pattern; for "get" the instrument
            // name is octopus_scim_api_get_request_count, with no unit and a description naming
            // the operation.
            Counter<long> Create(string type)
            {
                return meter.CreateCounter<long>($"octopus_scim_api_{type}_request_count", null, $"Count of all {type} requests to the SCIM API endpoints for managing users and teams");
            }

            createRequestCounter = Create("create");
            deleteRequestCounter = Create("delete");
            getRequestCounter = Create("get");
            modifyRequestCounter = Create("modify");
            replaceRequestCounter = Create("replace");
        }

        public void IncrementCreateRequestCount()
        {
            // Add(1) records one request with no tags, so these counts carry no per-endpoint or
            // per-result breakdown.
            createRequestCounter.Add(1);
        }

        public void IncrementDeleteRequestCount()
        {
            deleteRequestCounter.Add(1);
        }

        public void IncrementGetRequestCount()
        {
            getRequestCounter.Add(1);
        }

        public void IncrementModifyRequestCount()
        {
            modifyRequestCounter.Add(1);
        }

        public void IncrementReplaceRequestCount()
        {
            replaceRequestCounter.Add(1);
        }
    }
}
