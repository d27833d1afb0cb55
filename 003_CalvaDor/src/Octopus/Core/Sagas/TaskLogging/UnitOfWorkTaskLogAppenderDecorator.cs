/*
 * Buffers task log events in memory and passes them to an inner appender only when the unit of
 * work completes. Both Flush overloads do nothing, so events written earlier stay buffered until
 * completion.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.Sagas.TaskLogging
{
    public class UnitOfWorkTaskLogAppenderDecorator : ITaskLogAppender
    {
        readonly ITaskLogAppender inner;
        readonly List<LogEvent> events = new List<LogEvent>();

        public UnitOfWorkTaskLogAppenderDecorator(ITaskLogAppender inner, IUnitOfWork unitOfWork)
        {
            // The handler is attached at construction, so the decorator must be created before the
            // unit of work completes.
            unitOfWork.OnCompleted += OnUnitOfWorkCompleted;
            this.inner = inner;
        }

        public void WriteEvent(LogEvent logEvent)
        {
            lock (events)
            {
                events.Add(logEvent);
            }
        }

        public void WriteEvents(IEnumerable<LogEvent> logEvents)
        {
            lock (events)
            {
                events.AddRange(logEvents);
            }
        }

        public void Flush()
        {
        }

        public void Flush(string correlationId)
        {
        }

        async Task OnUnitOfWorkCompleted(EventArgs args, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            FlushToInner();
        }

        void FlushToInner()
        {
            lock (events)
            {
                // ToArray hands the inner appender a copy, so the Clear below does not change what
                // it received. The lock is held throughout, so concurrent writes wait until the
                // flush finishes.
                inner.WriteEvents(events.ToArray());
                inner.Flush();
                events.Clear();
            }
        }
    }
}
