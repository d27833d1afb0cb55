/*
 * Mutable progress record for applying a release retention policy: the target lifecycle and
 * projects, batch offset, deleted count, start time and collector.
 */
using System;
using Octopus.Platform.Model;

namespace CalvaDor.Orchestration.Retention
{
    public class ReleasePolicyApplicationState
    {
        public DashboardReleases ReleasesOnDashboard { get; set; }
        public DateTimeOffset StartTimeUtc { get; set; }
        public int NextBatchOffset { get; set; }
        public int DeletedReleasesCount { get; set; }
        public string LifecycleId { get; set; }
        public ReferenceCollection ProjectIds { get; set; }
        public ReleaseGarbageCollector GarbageCollector { get; set; }
    }
}
