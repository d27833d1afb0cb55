/*
 * Tracks the rebuild of one index as a small state machine: NotStarted, then InProgress, then
 * Completed, Cancelled or Failed. It also records timestamps and the fragmentation before and
 * after the rebuild. Starting, Completed and Cancel refuse to act once the rebuild has finished,
 * while Error marks it Failed from any state. DatabaseMaintenance drives these transitions and
 * derives its overall state from them.
 */
using Newtonsoft.Json;
using NodaTime;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.MaintenanceOperations
{
    public class IndexRebuild : IDeepCloneable<IndexRebuild>
    {
        [JsonConstructor]
        protected IndexRebuild()
        {
        }

        public IndexRebuild(IndexDefinition indexDefinition, double fragmentationPercentageBefore)
        {
            // Both timestamps and the after-fragmentation start as null, because default for these
            // nullable types is null.
            StartTime = default;
            CompletedTime = default;
            IndexDefinition = indexDefinition;
            FragmentationPercentageBefore = fragmentationPercentageBefore;
            FragmentationPercentageAfter = default;
            State = IndexRebuildState.NotStarted;
        }

        public IndexRebuildState State { get; private set; }
        public Instant? StartTime { get; private set; }
        public Instant? CompletedTime { get; private set; }

        public IndexDefinition IndexDefinition { get; private set; }

        public double FragmentationPercentageBefore { get; private set; }

        public double? FragmentationPercentageAfter { get; private set; }

        /// <summary>
        /// Any state not listed, such as an undefined enum value, counts as unfinished.
        /// </summary>
        public bool HasFinished => State switch
        {
            IndexRebuildState.NotStarted => false,
            IndexRebuildState.InProgress => false,
            IndexRebuildState.Completed => true,
            IndexRebuildState.Cancelled => true,
            IndexRebuildState.Failed => true,
            _ => false
        };

        /// <summary>
        /// Also allowed from InProgress, in which case StartTime is overwritten.
        /// </summary>
        public void Starting(Instant now)
        {
            if (HasFinished)
            {
                throw new DomainException($"Cannot start rebuilding {IndexDefinition} as the state is {State}");
            }

            StartTime = now;
            State = IndexRebuildState.InProgress;
        }

        /// <summary>
        /// Can complete directly from NotStarted, which leaves StartTime null.
        /// </summary>
        public void Completed(Instant now, double fragmentationPercentageAfter)
        {
            if (HasFinished)
            {
                throw new DomainException($"Cannot complete rebuilding {IndexDefinition} as the state is {State}");
            }

            CompletedTime = now;
            State = IndexRebuildState.Completed;
            FragmentationPercentageAfter = fragmentationPercentageAfter;
        }

        public void Cancel(Instant now)
        {
            if (HasFinished)
            {
                throw new DomainException($"Cannot cancel rebuilding {IndexDefinition} as the state is {State}");
            }

            CompletedTime = now;
            State = IndexRebuildState.Cancelled;
        }

        /// <summary>
        /// No HasFinished check, so this can turn Completed or Cancelled into Failed and overwrite
        /// CompletedTime.
        /// </summary>
        public void Error(Instant now)
        {
            CompletedTime = now;
            State = IndexRebuildState.Failed;
        }

        /// <summary>
        /// Instant and double are value types and are copied directly; only IndexDefinition needs
        /// its own clone.
        /// </summary>
        public IndexRebuild DeepClone() => new()
        {
            State = State,
            StartTime = StartTime,
            CompletedTime = CompletedTime,
            IndexDefinition = IndexDefinition.DeepClone(),
            FragmentationPercentageBefore = FragmentationPercentageBefore,
            FragmentationPercentageAfter = FragmentationPercentageAfter
        };
    }
}
