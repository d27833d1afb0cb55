/*
 * Tallies import outcomes by status description, optionally split by type and detail, in a summary
 * node that each mutator replaces with the node returned by the call. The instance also collects
 * error messages, capped in length, and a set of distinct explanations. Combine merges two results
 * into a new one, summing durations and counting it committed only when both parts were. Equality
 * and equivalence look only at the summary, not at errors, explanations, duration or the committed
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ImportProcess
{
    public class ImportResult : IEquatable<ImportResult>, IMigratorResult<ImportResult>
    {
        /// <summary>
        /// Each Increment and With call assigns the node returned by the summary, so these writes
        /// are made under a lock on this instance; without it, two threads could each build on the
        /// same old node and one count would be lost.
        /// </summary>
        private SummaryNode<string> currentSummary = new SummaryNode<string>(0);
        private List<string> errors = new List<string>();
        /// <summary>
        /// A set, so the same explanation added many times is kept once.
        /// </summary>
        private HashSet<string> explanations = new HashSet<string>();
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;

        public IEnumerable<string> Errors
        {
            get { return errors; }
        }

        public IEnumerable<string> Explanations
        {
            get { return explanations; }
        }

        public bool Committed { get; set; }

        public void Increment(ReplaceStatus status)
        {
            // This overload takes the same lock as the other mutators.
            lock (this)
            {
                currentSummary = currentSummary.Increment(status.Description);
            }
        }

        public void Increment(ReplaceStatus status, string type)
        {
            lock (this)
            {
                currentSummary = currentSummary.Increment(status.Description, type);
            }
        }

        public void Increment(ReplaceStatus status, string type, string detail)
        {
            lock (this)
            {
                currentSummary = currentSummary.Increment(status.Description, type, detail);
            }
        }

        internal int CountOf(ReplaceStatus replaceStatus)
        {
            return currentSummary.CountOf(replaceStatus.Description);
        }

        internal int CountOf(ReplaceStatus replaceStatus, string type)
        {
            return currentSummary.CountOf(replaceStatus.Description, type);
        }

        public override string ToString()
        {
            return currentSummary.ToString();
        }

        internal string ToStringRecursive(int skip = 0, int limit = 100, int indent = 2)
        {
            return currentSummary.ToStringRecursive(skip, limit, indent);
        }

        /// <summary>
        /// Returns this rather than a copy, so calls can be chained on the same result.
        /// </summary>
        internal ImportResult With(int count, ReplaceStatus replaceStatus)
        {
            lock (this)
            {
                currentSummary = currentSummary.With(count, replaceStatus.Description);
            }

            return this;
        }

        internal ImportResult With(int count, ReplaceStatus replaceStatus, string type)
        {
            lock (this)
            {
                currentSummary = currentSummary.With(count, replaceStatus.Description, type);
            }

            return this;
        }

        public bool Equals(ImportResult other)
        {
            return currentSummary.Equals(other.currentSummary);
        }

        /// <summary>
        /// Keeps the first 99 messages, then adds "..." as the 100th. For example, at 99 entries
        /// the next call adds "..." and makes 100, and every later call matches neither branch and
        /// is dropped.
        /// </summary>
        internal void AddError(string p)
        {
            if (errors.Count < 99)
            {
                errors.Add(p);
            }
            else if (errors.Count == 99)
            {
                errors.Add("...");
            }
        }

        internal void AddExplanation(string p)
        {
            explanations.Add(p);
        }

        public bool IsEquivalentTo(ImportResult other)
        {
            return currentSummary.IsEquivalentTo(other.currentSummary);
        }

        /// <summary>
        /// Builds a new result and leaves both inputs as they are. The error lists are joined
        /// directly, so a combined list can grow past the cap that AddError keeps.
        /// </summary>
        public ImportResult Combine(ImportResult other)
        {
            lock (this)
            {
                return new ImportResult
                {
                    currentSummary = currentSummary.Combine(other.currentSummary),
                    errors = errors.Concat(other.errors).ToList(),
                    explanations = new HashSet<string>(explanations.Concat(other.explanations)),
                    Duration = Duration + other.Duration,
                    Committed = Committed & other.Committed
                };
            }
        }
    }
}
