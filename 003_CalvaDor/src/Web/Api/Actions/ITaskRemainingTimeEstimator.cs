/*
 * Declares an estimate of a server task's remaining time, returned as a string rather than a
 * TimeSpan.
 */
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Web.Api.Actions
{
    public interface ITaskRemainingTimeEstimator
    {
        string EstimateTimeRemaining(ServerTask task);
    }
}
