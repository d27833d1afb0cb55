/*
 * Tracks a recently used project by its id, along with its access timestamps.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Core.Resources
{
    public class RecentProjectReference
    {
        /// <summary>
        /// A new reference starts with score 100 and an access count of 1. The timestamps list is
        /// stored as passed.
        /// </summary>
        public RecentProjectReference(string projectId, List<DateTimeOffset> timestamps)
        {
            ProjectId = projectId;
            TimeStamps = timestamps;
            Score = 100;
            AccessCount = 1;
        }

        public string ProjectId { get; }
        public List<DateTimeOffset> TimeStamps { get; set; }
        public int Score { get; set; }
        public int AccessCount { get; set; }
    }
}
