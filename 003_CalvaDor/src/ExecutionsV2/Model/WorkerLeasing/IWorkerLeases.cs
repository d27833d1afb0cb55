/*
 * Tracks package-worker leases by lease key, and also records which worker serves each action and
 * deployment target. A caller can look for a reusable worker under a given lease cap and record
 * the outcome with Update. Lookups go by action id alone or by action plus target, and Clear
 * resets all tracked state.
 */
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public interface IWorkerLeases
{
    bool HasPackageWorkers();
    ExecutionsWorkerLease[] GetAllPackageWorkerLeases();
    ExecutionsWorker[] GetAllLeasedPackageWorkers();
    (LeasedPackageWorkerDetails? leasedPackageWorkerDetail, ExecutionsWorker[] workerLeasesUnderLeaseCap) GetReusablePackageWorkerUnderLeaseCap(LeaseKey leaseKey, int leaseCap);
    void Update(LeaseKey leaseKey, LeasedPackageWorkerDetails leaseWorkerTuple);
    void TrackPackageWorkerForActionAndTarget(ExecutionsWorker worker, string actionId, ExecutionsDeploymentTarget target);
    /// <summary>
    /// The outer map is typed read-only, while each inner map holds one worker per string key.
    /// </summary>
    IReadOnlyDictionary<string, Dictionary<string, ExecutionsWorker>> ActionToPackageWorkers();
    Dictionary<string, ExecutionsWorker> GetPackageWorkerForActionId(string actionId);
    bool HasPackageWorkerForActionId(string actionId);
    bool HasPackageWorkerForActionIdAndTarget(string actionId, ExecutionsDeploymentTarget target);
    ExecutionsWorker GetPackageWorkerForActionAndTarget(string actionId, ExecutionsDeploymentTarget target);
    void Clear();
}
