/*
 * Implemented by types that name their default worker pool by id.
 */
namespace Octopus.Core.Model.Machines.Endpoints
{
    public interface IRunsOnAWorker
    {
        string DefaultWorkerPoolId { get; set; }
    }
}
