/*
 * Estimates how much of a task's expected duration is left and turns that into a short phrase.
 */
using System;
using Octopus.Core.Model.ServerTasks;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.ServerTasks
{
    public static class TaskRemainingTimeEstimator
    {
        public static TimeSpan? EstimateTimeRemaining(ServerTask task, DateTimeOffset asAt)
        {
            var totalTime = task.EstimatedDurationSeconds;

            // An estimate of zero seconds means none is known, so the result is null rather than a
            // remaining time.
            if (totalTime == 0)
                return null;

            var timeDone = task.GetDuration(asAt);
            // The result can be negative; e.g. 60 estimated seconds with 75 elapsed gives -15
            // seconds.
            var timeLeft = TimeSpan.FromSeconds(totalTime).Subtract(timeDone);

            return timeLeft;
        }

        public static string FormatTimeRemaining(TimeSpan? timeSpan)
        {
            if (!timeSpan.HasValue)
            {
                return null;
            }

            var seconds = timeSpan.Value.TotalSeconds;

            // Anything strictly within 3 seconds of zero counts as about to finish, while -15
            // seconds reads as should have finished some time ago.
            if ((seconds > -3) && (seconds < 3))
            {
                return "should finish very soon";
            }

            if (seconds < 0)
            {
                return "should have finished " + TimeSpan.FromSeconds(Math.Abs(seconds)).FriendlyDuration() + " ago";
            }

            if (seconds > 0)
            {
                return "should finish in " + TimeSpan.FromSeconds(Math.Abs(seconds)).FriendlyDuration();
            }

            return null;
        }
    }
}
