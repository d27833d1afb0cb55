/*
 * Builds a tree of activity log nodes from slash-separated correlation ids and decides which
 * entries each node keeps. Append resolves the id to a node, creating missing nodes along the
 * path, and passes the entry on; a node's first entry names it, later ones are numbered, filtered
 * and either kept or held back. Trace and Verbose lines past the 20-line window wait in a lookback
 * buffer, and lines that overflow it or precede a requested range collapse into a single gap
 * entry. Flush must run after the last Append to write pending gaps and buffered lines. Status and
 * ShowAtSummaryLevel are derived from the node and its children.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Util;
using OctopusClientResourceValidation = Octopus.Core.Util.OctopusClientResourceValidation;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogTreeNode
    {
        private readonly ActivityLogOptions options;
        /// <summary>
        /// Entries kept for display, in arrival order.
        /// </summary>
        readonly List<ActivityLogEntry> entries = [];
        /// <summary>
        /// Held-back Trace and Verbose lines; when a shown entry arrives they are written before
        /// it, up to MaxEntriesPerNode of them.
        /// </summary>
        readonly Queue<ActivityLogEntry> buffer = new();
        readonly List<ActivityLogOptionsRange> ranges = [];
        readonly ActivityStatusStateMachine stateMachine = new();
        /// <summary>
        /// Direct children keyed by their last id segment alone.
        /// </summary>
        readonly Dictionary<CorrelationId, ActivityLogTreeNode> children = new();
        /// <summary>
        /// Maps full ids to nodes at any depth so repeat lookups skip splitting the path.
        /// </summary>
        readonly Dictionary<CorrelationId, ActivityLogTreeNode> allDescendants = new();
        readonly GapState gapState = new();

        private bool showAtSummaryLevel;
        /// <summary>
        /// Lines still shown unconditionally; decremented for each kept entry and reset to 20 by
        /// Highlight, Wait, Alert or Gap.
        /// </summary>
        private int takeAtLeast = 20;
        private bool firstMessage = true;
        /// <summary>
        /// The first entry is not numbered, so the second entry gets 1.
        /// </summary>
        private int lineNumberCounter;
        /// <summary>
        /// Explicit override; while null, Status is derived.
        /// </summary>
        private Resources.ActivityStatus? status;

        public ActivityLogTreeNode(CorrelationId id, ActivityLogOptions options)
        {
            this.options = options;
            // Keeps only the ranges for this node's own id.
            ranges.AddRange(this.options.Ranges.Where(r => r.Id == id));
            Id = id;
        }

        public CorrelationId Id { get; }

        public string Name { get; set; } = null!;

        // nullable server/not so nullable client, see doco below for details
        [OctopusClientResourceValidation.OctopusClientUsesDifferentDataType("Nullable<DateTimeOffset>",
            "This is nullable on the client, as the field was added to the server late, so we need to be backwards compatible with old sever versions")]
        public DateTimeOffset Started { get; set; }

        public DateTimeOffset? Ended { get; set; }

        public Resources.ActivityStatus Status
        {
            // An explicit status wins; otherwise the state machine's status is combined with every
            // child's derived status.
            get => status ?? ActivityStatusStateMachine.GetInheritedStatus(stateMachine.Status, Children.Select(child => child.Status).ToList());
            set => status = value;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool ShowAtSummaryLevel => showAtSummaryLevel || Children.Any(c => c.ShowAtSummaryLevel);

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ProgressPercentage { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ProgressMessage { get; set; }

        [OctopusClientResourceValidation.OctopusClientUsesDifferentDataType("ActivityElement[]", "The reason for this has been lost in the dimness of time")]
        public IReadOnlyList<ActivityLogTreeNode> Children => children.Values.ToList();

        [OctopusClientResourceValidation.OctopusClientUsesDifferentDataType("ActivityElement[]", "Need to check with SamK for the reason")]
        public IReadOnlyList<ActivityLogEntry> LogElements => entries.AsReadOnly();

        public void Append(CorrelationId correlationId, ActivityLogEntry entry)
        {
            FindOrAddNode(correlationId)
                        .AddEntry(entry);
        }

        /// <summary>
        /// Children are adjusted first, then Started is moved to the earliest child start, ignoring
        /// unset (MinValue) starts. Example: Started 10:05, children 10:02 and 10:07, so Started
        /// becomes 10:02; a later child never pushes it forward.
        /// </summary>
        public void AdjustStartTime()
        {
            if (children.Values.Count <= 0)
                return;

            foreach (var child in children.Values) child.AdjustStartTime();

            var firstStartTime = children.Values
                                 .Select(x => x.Started)
                                 .Where(startTime => startTime != DateTimeOffset.MinValue)
                                 .OrderBy(startTime => startTime)
                                 .FirstOrDefault();

            // With no child start set, FirstOrDefault returns default(DateTimeOffset), which
            // equals MinValue.
            if (firstStartTime == DateTimeOffset.MinValue)
                return;

            if (Started > firstStartTime || Started == DateTimeOffset.MinValue)
                Started = firstStartTime;
        }

        /// <summary>
        /// Only for unsuccessfully completed tasks: children are handled first, then a node still
        /// reporting Running is pinned to Canceled for a canceled task or Failed otherwise.
        /// </summary>
        public void OverrideStatusForFailedTasks(ServerTaskState taskState)
        {
            if (!ServerTaskStates.CompletedUnsuccessfully.Contains(taskState))
                return;

            foreach (var child in Children) child.OverrideStatusForFailedTasks(taskState);
            if (Status != Resources.ActivityStatus.Running)
                return;
            Status = taskState == ServerTaskState.Canceled ? Resources.ActivityStatus.Canceled : Resources.ActivityStatus.Failed;
        }

        public void Flush()
        {
            FlushCurrentGap();
            while (buffer.Count > 0) entries.Add(buffer.Dequeue());

            foreach (var child in children.Values) child.Flush();
        }

        void FlushCurrentGap()
        {
            if (gapState.IsEmpty())
                return;

            entries.Add(new ActivityLogEntry(gapState.StartTime!.Value, ActivityLogEntryCategory.Gap, null)
            {
                Number = gapState.StartNumber!.Value,
                MessageText = $"{gapState.ItemsHidden:n0} additional {(gapState.ItemsHidden == 1 ? "line" : "lines")} not shown",
                GapLastNumber = gapState.StartNumber.Value + gapState.ItemsHidden - 1
            });

            gapState.Reset();
        }

        void AddEntry(ActivityLogEntry entry)
        {
            // Progress updates touch neither status, numbering nor entries.
            if (entry.Category == ActivityLogEntryCategory.Updated)
            {
                UpdateProgress(entry);
                return;
            }

            // The state machine sees every other category, including ones filtered out below.
            stateMachine.Update(entry.Category);
            if (entry.Category is ActivityLogEntryCategory.Planned or ActivityLogEntryCategory.Abandoned)
                showAtSummaryLevel = true;

            if (entry.Category is ActivityLogEntryCategory.Error or ActivityLogEntryCategory.Finished)
                Ended = entry.OccurredAt;

            // Planned entries do not count as starting the activity.
            if (Started == DateTimeOffset.MinValue && entry.Category is not ActivityLogEntryCategory.Planned)
                Started = entry.OccurredAt;

            if (firstMessage)
            {
                // The first entry names the node, is kept only if it has detail, and gets no line
                // number.
                Name = entry.MessageText;
                if (!string.IsNullOrWhiteSpace(entry.Detail))
                    entries.Add(entry);
                firstMessage = false;
            }
            else
            {
                // Numbered before filtering, so numbers count hidden lines too and ranges refer to
                // them.
                entry.Number = ++lineNumberCounter;
                // Filtered-out entries disappear without being counted in a gap.
                if (!options.ShouldDisplay(entry))
                {
                    return;
                }

                switch (entry.Category)
                {
                    case ActivityLogEntryCategory.Trace:
                    case ActivityLogEntryCategory.Verbose:
                        // Past the window, verbose lines outside any range wait in the buffer
                        // instead of being kept.
                        if (takeAtLeast <= 0 && !InRange(entry))
                        {
                            BufferForLater(entry);
                            return;
                        }
                        break;
                }

                // Entering a range turns buffered lines into a gap rather than showing them before
                // the range.
                if (InRange(entry))
                    ClearLookBackBuffer();

                --takeAtLeast;
                // Flushing here writes the pending gap and buffered verbose lines of this node
                // only.
                FlushCurrentGap();
                while (buffer.Count > 0) entries.Add(buffer.Dequeue());
                entries.Add(entry);

                switch (entry.Category)
                {
                    case ActivityLogEntryCategory.Highlight:
                    case ActivityLogEntryCategory.Wait:
                    case ActivityLogEntryCategory.Alert:
                    case ActivityLogEntryCategory.Gap:
                        // These categories reopen the 20-line window.
                        takeAtLeast = 20;
                        break;
                }
            }
        }

        void ClearLookBackBuffer()
        {
            while (buffer.Count > 0)
            {
                var itemRemovedFromBuffer = buffer.Dequeue();
                gapState.Update(itemRemovedFromBuffer);
            }
        }

        bool InRange(ActivityLogEntry entry)
        {
            return ranges.Any(r => r.Start <= entry.Number && entry.Number <= r.End);
        }

        void UpdateProgress(ActivityLogEntry entry)
        {
            // 100% clears progress; a null percentage stores 0, which the formatter treats as no
            // progress.
            if (entry.Percentage == 100)
            {
                ProgressMessage = null;
                ProgressPercentage = 0;
                return;
            }

            ProgressMessage = entry.MessageText;
            ProgressPercentage = entry.Percentage ?? 0;
        }

        void BufferForLater(ActivityLogEntry entry)
        {
            buffer.Enqueue(entry);
            ApplyLimitToBuffer();
        }

        /// <summary>
        /// Oldest lines leave first and are counted into the gap. Example: cap 3 and 4 buffered, so
        /// the earliest one becomes hidden.
        /// </summary>
        void ApplyLimitToBuffer()
        {
            while (buffer.Count > options.MaxEntriesPerNode)
            {
                var itemRemovedFromBuffer = buffer.Dequeue();
                gapState.Update(itemRemovedFromBuffer);
            }
        }

        ActivityLogTreeNode FindOrAddNode(CorrelationId candidateCorrelationId)
        {
            if (candidateCorrelationId == Id)
                return this;

            if (allDescendants.TryGetValue(candidateCorrelationId, out var result))
                return result;

            // Index 1 skips the first path segment. Example: "A/B/C" resolves to child "B" with id
            // "A/B", then its child "C" with id "A/B/C".
            return FindOrAddChildNode(candidateCorrelationId.Value.Split('/')
                                                            .Select(x => x.ToCorrelationId())
                                                            .ToArray(), 1);
        }

        ActivityLogTreeNode FindOrAddChildNode(IReadOnlyList<CorrelationId> path, int index)
        {
            var childId = path[index];
            if (!children.TryGetValue(childId, out var child))
            {
                // A new child's id is the path joined up to its own segment.
                child = new ActivityLogTreeNode(string.Join("/", path.Take(index + 1)).ToCorrelationId(), options);
                children[childId] = child;
            }

            // if this is the last item in the queue return the child, otherwise add the remaining path to the node
            var result = path.Count - 1 == index ? child : child.FindOrAddChildNode(path, index + 1);

            // Every node on the walk caches the resolved node under its full id.
            allDescendants.Add(result.Id, result);
            return result;
        }

        /// <summary>
        /// Counts hidden lines and remembers the number and time of the first one until the gap is
        /// written and Reset.
        /// </summary>
        class GapState
        {
            public int ItemsHidden { get; private set; }

            public int? StartNumber { get; private set; }

            public DateTimeOffset? StartTime { get; private set; }

            public void Update(ActivityLogEntry entry)
            {
                ItemsHidden += 1;

                if (StartNumber == null)
                    StartNumber = entry.Number;

                if (StartTime == null)
                    StartTime = entry.OccurredAt;
            }

            public void Reset()
            {
                ItemsHidden = 0;
                StartNumber = null;
                StartTime = null;
            }

            [MemberNotNullWhen(false, nameof(StartNumber))]
            [MemberNotNullWhen(false, nameof(StartTime))]
            public bool IsEmpty()
            {
                return ItemsHidden == 0 && StartNumber == null && StartTime == null;
            }
        }
    }
}
