/*
 * Task context: a task id plus cancellation and pause control.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Tasks
{
    public interface ITaskContext : ICancellable, IPausable
    {
        string TaskId { get; }
    }
}
