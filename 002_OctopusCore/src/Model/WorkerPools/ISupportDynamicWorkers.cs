/*
 * Marks a type that exposes a worker type string.
 */
namespace Octopus.Core.Model.WorkerPools;

public interface ISupportDynamicWorkers
{
    string WorkerType { get; }
}
