/*
 * Records a paused manual step. The pause time and step id are fixed at construction, the result
 * starts as Pending, and the notes and user fields stay mutable.
 */
using System;

namespace Octopus.Core.Model
{
    public class ManualStepBookmark
    {
        readonly DateTimeOffset paused;
        readonly string stepId;

        public ManualStepBookmark(DateTimeOffset paused, string stepId)
        {
            this.paused = paused;
            this.stepId = stepId;
            Result = ManualStepBookmarkResult.Pending;
        }

        public DateTimeOffset Paused
        {
            get { return paused; }
        }

        public string StepId
        {
            get { return stepId; }
        }

        public string Notes { get; set; }

        /// <summary>
        /// Set to Pending by the constructor and stays there until a caller assigns another value.
        /// </summary>
        public ManualStepBookmarkResult Result { get; set; }

        public string UserId { get; set; }
        public string UserDisplayName { get; set; }
    }
}
