/*
 * Wraps a work item with an id, a display name and a correlation id so that parallel slots can
 * schedule it. The static Create helper gives each wrapper a new PlannedExecutionId through that
 * type's sequential default constructor.
 */
using System;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public static class PlannedExecution
    {
        public static PlannedExecution<T> Create<T>(T item, string name, CorrelationId correlationId)
        {
            return new PlannedExecution<T>(new(), item, name, correlationId);
        }
    }

    public class PlannedExecution<T>
    {
        /// <summary>
        /// Leaves WorkItem at its default value, so GetWorkItemOrThrow throws on a reference-type
        /// item built this way.
        /// </summary>
        private PlannedExecution(PlannedExecutionId id, string name, CorrelationId correlationId)
        {
            Id = id;
            Name = name;
            CorrelationId = correlationId;
        }

        public PlannedExecution(PlannedExecutionId id, T workItem, string name, CorrelationId correlationId)
        {
            Id = id;
            WorkItem = workItem;
            Name = name;
            CorrelationId = correlationId;
        }

        public PlannedExecutionId Id { get; private set; }
        public T WorkItem { get; private set; }

        public string Name { get; private set; }

        public CorrelationId CorrelationId { get; private set; }

        public byte[] DataVersion { get; private set; }

        /// <summary>
        /// Throws InvalidOperationException when WorkItem is null. Parallel slots call this before
        /// every Start or Handle, so a missing item fails immediately instead of causing a null
        /// dereference later.
        /// </summary>
        public T GetWorkItemOrThrow()
        {
            if (WorkItem is null)
            {
                throw new InvalidOperationException("This should not happen! WorkItem must have a value. We are throwing to indicate a programming error.");
            }

            return WorkItem;
        }
    }
}
