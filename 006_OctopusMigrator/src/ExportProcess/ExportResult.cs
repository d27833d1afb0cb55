/*
 * Accumulates counts of export outcomes in a tree whose path starts with the ReplaceStatus
 * description, followed by an optional key and sub-key. Each mutating call builds that path as an
 * array and replaces currentSummary with the node returned by SummaryNode. The swap happens under
 * a lock on this instance, so concurrent increments are serialised. The With overloads return the
 * same instance so calls can be chained, while CountOf, Equals and IsEquivalentTo defer to the
 * tree.
 */
using System;
using Octopus.Migrator.ImportProcess;
using Octopus.Shared.Util;

namespace Octopus.Migrator.ExportProcess
{
    public class ExportResult : IEquatable<ExportResult>, IMigratorResult<ExportResult>
    {
        /// <summary>
        /// Root of the summary tree, built from 0. It is reassigned rather than changed in place,
        /// which is why every write goes through the lock.
        /// </summary>
        SummaryNode<string> currentSummary = new SummaryNode<string>(0);

        public void Increment(ReplaceStatus replaceResult, string key)
        {
            lock (this)
            {
                // The path is [status description, key], so counts are grouped by outcome first
                // and then by key.
                currentSummary = currentSummary.Increment(new[] {replaceResult.Description, key});
            }
        }

        public void Increment(ReplaceStatus replaceResult, string key, string subKey)
        {
            lock (this)
            {
                currentSummary = currentSummary.Increment(new[] {replaceResult.Description, key, subKey});
            }
        }

        public override string ToString()
        {
            return currentSummary.ToString();
        }

        internal string ToStringRecursive(int skip, int limit, int indent)
        {
            return currentSummary.ToStringRecursive(skip, limit, indent);
        }

        /// <summary>
        /// Unlike Increment, the With overloads supply an explicit count for the path. They differ
        /// only in how deep the path goes.
        /// </summary>
        internal ExportResult With(int count, ReplaceStatus replaceStatus)
        {
            lock (this)
            {
                currentSummary = currentSummary.With(count, new[] {replaceStatus.Description});
            }

            return this;
        }

        internal ExportResult With(int count, ReplaceStatus replaceStatus, string key)
        {
            lock (this)
            {
                currentSummary = currentSummary.With(count, new[] {replaceStatus.Description, key});
            }

            return this;
        }

        internal ExportResult With(int count, ReplaceStatus replaceStatus, string key, string subkey)
        {
            lock (this)
            {
                currentSummary = currentSummary.With(count, new[] {replaceStatus.Description, key, subkey});
            }

            return this;
        }

        public bool Equals(ExportResult other)
        {
            return currentSummary.Equals(other.currentSummary);
        }

        public bool IsEquivalentTo(ExportResult other)
        {
            return currentSummary.IsEquivalentTo(other.currentSummary);
        }

        internal int CountOf(ReplaceStatus replaceStatus)
        {
            // Passes the bare description instead of a one-element array, so a different
            // SummaryNode.CountOf overload handles it.
            return currentSummary.CountOf(replaceStatus.Description);
        }

        internal int CountOf(ReplaceStatus replaceStatus, string type)
        {
            return currentSummary.CountOf(new[] {replaceStatus.Description, type});
        }
    }
}
