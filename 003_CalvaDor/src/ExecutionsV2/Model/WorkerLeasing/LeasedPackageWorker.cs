/*
 * Holds a lease key together with the list of lease-and-worker pairs recorded under it.
 * Newtonsoft.Json rebuilds it through the marked constructor.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class LeasedPackageWorker
{
    /// <summary>
    /// Newtonsoft.Json matches JSON properties to these parameters by name when it creates the
    /// object.
    /// </summary>
    [JsonConstructor]
    public LeasedPackageWorker(LeaseKey leaseKey, List<LeasedPackageWorkerDetails> leasedPackageWorkerDetails)
    {
        LeaseKey = leaseKey;
        LeasedPackageWorkerDetails = leasedPackageWorkerDetails;
    }

    public LeaseKey LeaseKey { get; set; }
    public List<LeasedPackageWorkerDetails> LeasedPackageWorkerDetails { get; set; }
}
