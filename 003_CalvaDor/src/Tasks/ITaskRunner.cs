/*
 * Declares executing or pausing a task, and listing the concurrency tags currently active.
 */
namespace CalvaDor.Tasks
{
    using System.Collections.Generic;
    using Core.Model;

    public interface ITaskRunner
    {
        void Execute(Task task);
        void Pause(Task task);

        IList<string> GetActiveConcurrencyTags();
    }
}
