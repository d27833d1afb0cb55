/*
 * Pairs one worker lease with the worker it was granted for, as a data holder that Newtonsoft.Json
 * rebuilds through the marked constructor; LeasedPackageWorker keeps a list of these.
 */
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class LeasedPackageWorkerDetails
{
    [JsonConstructor]
    public LeasedPackageWorkerDetails(ExecutionsWorkerLease executionsWorkerLease, ExecutionsWorker executionsWorker)
    {
        ExecutionsWorkerLease = executionsWorkerLease;
        ExecutionsWorker = executionsWorker;
    }

    public ExecutionsWorkerLease ExecutionsWorkerLease { get; set; }
    public ExecutionsWorker ExecutionsWorker { get; set; }
}
