/*
 * Builds a new dictionary of task state counts with each listed state at zero. Every call returns
 * a fresh instance, so callers can increment entries without affecting one another.
 */
using System.Collections.Generic;

namespace Octopus.Core.Features.ServerTasks
{
    public static class TaskStatistics
    {
        public static Dictionary<string, int> CreateDefaultStatistics()
        {
            return new Dictionary<string, int>
            {
                {"Canceled", 0},
                {"Cancelling", 0},
                {"Executing", 0},
                {"Failed", 0},
                {"Queued", 0},
                {"Success", 0},
                {"TimedOut", 0},
                {"Interrupted", 0}
            };
        }
    }
}
