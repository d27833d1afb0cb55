/*
 * Bundles a lease state with the worker and lease it concerns.
 */
namespace CalvaDor.Orchestration.Workers.Dynamic.ServiceContracts
{
    public class LeasingResult
    {
        public LeaseState LeaseState { get; set; }
        public Worker Worker { get; set; }
        public Lease Lease { get; set; }
    }
}
