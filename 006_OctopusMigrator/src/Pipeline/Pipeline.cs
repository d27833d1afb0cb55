/*
 * Runs a chain of stages on long-running tasks joined by BlockingCollection buffers. A source
 * stage fills a buffer, each Then stage consumes one buffer and fills the next, and Sink or
 * enumeration drains the last. Every stage shares one TaskFactory and one linked
 * CancellationTokenSource, so a failure in any stage cancels them all. Stages link backward
 * through Previous, which lets the final consumer wait on every upstream task and surface their
 * exceptions. SegmentParallel turns a stream into a stream of sub-pipelines, one per run of items
 * with the same key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Migrator.Pipeline
{
    public class Pipeline
    {
        /// <summary>
        /// Backward link to the stage that feeds this one; null only for the first stage.
        /// </summary>
        protected readonly Pipeline Previous;
        protected readonly TaskFactory TaskFactory;
        protected readonly CancellationTokenSource CancellationTokenSource;
        /// <summary>
        /// Task that fills this stage's buffer. It is null for the sub-pipelines made by
        /// SegmentParallel, and AllTasks skips it there.
        /// </summary>
        protected Task Task;

        protected Pipeline(TaskFactory taskFactory, CancellationTokenSource cancellationTokenSource)
        {
            TaskFactory = taskFactory;
            CancellationTokenSource = cancellationTokenSource;
            Previous = null;
        }

        protected Pipeline(Pipeline previous)
        {
            Previous = previous;
            TaskFactory = previous.TaskFactory;
            CancellationTokenSource = previous.CancellationTokenSource;
        }

        public static Pipeline<T> Start<T>(IPipelineProducer<T> producer, int bufferSize, CancellationToken cancellationToken)
        {
            // A linked source lets a failing stage cancel the pipeline without cancelling the
            // caller's token. Cancelling the caller's token still stops every stage.
            return new Pipeline<T>(producer, bufferSize, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        public static Pipeline<T> Start<T>(IEnumerable<T> enumerable, int bufferSize, CancellationToken cancellationToken)
        {
            return new Pipeline<T>(enumerable, bufferSize, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
        }

        protected IEnumerable<Task> AllTasks()
        {
            var builder = this;
            // Caps the walk at about a thousand stages and then throws, so a cycle in the Previous
            // links can't loop forever.
            int safety = 1000;
            while (builder != null)
            {
                if (builder.Task != null)
                    yield return builder.Task;

                builder = builder.Previous;

                if (safety-- == 0)
                    throw new Exception("AllTasks got stuck");
            }
        }
    }

    public class Pipeline<T> : Pipeline, IEnumerable<T>
    {
        private readonly BlockingCollection<T> buffer;

        public Exception Exception { get; set; }

        internal Pipeline(IPipelineProducer<T> producer, int bufferSize, CancellationTokenSource cancellationTokenSource)
            : base(new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.LongRunning),
                   cancellationTokenSource)
        {
            buffer = new BlockingCollection<T>(bufferSize);
            // The producer receives the bounded buffer and the token; the task it returns becomes
            // this stage's Task.
            Task = producer.Start(TaskFactory, buffer, cancellationTokenSource.Token);
        }

        internal Pipeline(IEnumerable<T> enumerable, int bufferSize, CancellationTokenSource cancellationTokenSource)
            : base(new TaskFactory(TaskCreationOptions.LongRunning, TaskContinuationOptions.LongRunning),
                   cancellationTokenSource)
        {
            var token = CancellationTokenSource.Token;
            buffer = new BlockingCollection<T>(bufferSize);
            Task = TaskFactory.StartNew(() =>
            {
                try
                {
                    // buffer.Add blocks while bufferSize items are waiting, so the enumeration is
                    // held back to the consumer's pace.
                    foreach (var i in enumerable)
                        buffer.Add(i, token);
                }
                catch (OperationCanceledException)
                {
                    // It's OK
                }
                catch (Exception)
                {
                    // Any other failure cancels the shared source so the other stages stop, then
                    // rethrows so this task faults and the final wait reports the exception.
                    cancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    // Completing the buffer in every case ends the next stage's
                    // GetConsumingEnumerable. Without it, that stage would block forever after the
                    // last item or after a failure.
                    buffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        Pipeline(Pipeline previous, BlockingCollection<T> buffer, Task nextTask)
            : base(previous)
        {
            this.buffer = buffer;
            Task = nextTask;
        }

        public Pipeline<U> Then<U>(IPipelineConsumerProducer<T, U> step, int bufferSize)
        {
            var outputBuffer = new BlockingCollection<U>();
            // The step gets this stage's buffer as input and a new output buffer; the returned
            // pipeline links back to this one.
            var task = step.Start(TaskFactory, buffer, outputBuffer, CancellationTokenSource.Token);
            return new Pipeline<U>(this, outputBuffer, task);
        }

        public Pipeline<U> Then<U>(Func<T, U> step, int bufferSize)
        {
            var token = CancellationTokenSource.Token;
            var outputBuffer = new BlockingCollection<U>();
            var task = TaskFactory.StartNew(() =>
            {
                try
                {
                    foreach (var input in buffer.GetConsumingEnumerable(token))
                    {
                        // Rechecked for each item, so the step is not invoked once cancellation is
                        // requested.
                        if (token.IsCancellationRequested)
                        {
                            // Stop cancellable tasks
                            break;
                        }

                        var output = step.Invoke(input);
                        outputBuffer.Add(output, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // It's OK
                }
                catch (Exception)
                {
                    CancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    outputBuffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);
            return new Pipeline<U>(this, outputBuffer, task);
        }

        public void Sink(IPipelineConsumer<T> sink)
        {
            // The sink starts before the wait so it drains the last buffer; waiting first would
            // leave producers blocked forever on full bounded buffers. Task.WaitAll throws an
            // AggregateException if any stage faulted, before the sink's own task is awaited.
            var task = sink.Start(TaskFactory, buffer, CancellationTokenSource.Token);
            Task.WaitAll(AllTasks().ToArray());
            task.Wait();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return new PipelineSink(this, buffer, CancellationTokenSource.Token);
        }

        class PipelineSink : IEnumerator<T>
        {
            readonly Pipeline<T> pipeline;
            readonly IEnumerator<T> enumerator;

            public PipelineSink(Pipeline<T> pipeline, BlockingCollection<T> source, CancellationToken cancellationToken)
            {
                this.pipeline = pipeline;
                // Consuming enumeration removes items as they are read. It stops once the buffer
                // is completed and empty, and throws on cancellation.
                enumerator = source.GetConsumingEnumerable(cancellationToken).GetEnumerator();
            }

            public T Current
            {
                get { return enumerator.Current; }
            }

            public void Dispose()
            {
                enumerator.Dispose();
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                try
                {
                    if (enumerator.MoveNext())
                    {
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // This is OK
                }

                // At end of data, or after cancellation, the enumerator waits on every upstream
                // task. A stage's exception therefore surfaces here as an AggregateException
                // instead of being lost.
                Task.WaitAll(pipeline.AllTasks().ToArray());
                return false;
            }

            public void Reset()
            {
                enumerator.Reset();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Only each item's key is compared with the previous item's. Keys A, A, B, A therefore
        /// produce three inner pipelines (A, B, A), not two.
        /// </summary>
        public Pipeline<Pipeline<T>> SegmentParallel<U>(Func<T, U> segmenter, int outerBufferSize, int innerBufferSize)
            where U : IEquatable<U>
        {
            var token = CancellationTokenSource.Token;
            var outputBuffer = new BlockingCollection<Pipeline<T>>(outerBufferSize);
            var task = TaskFactory.StartNew(() =>
            {
                U segment = default(U);
                BlockingCollection<T> segmentBuffer = null;
                try
                {
                    foreach (var item in buffer.GetConsumingEnumerable(token))
                    {
                        if (token.IsCancellationRequested)
                        {
                            // Stop cancellable tasks
                            break;
                        }

                        // Null items are dropped and never passed to segmenter.
                        if (item == null)
                            continue;

                        var thisSegment = segmenter.Invoke(item);
                        // The null-buffer check comes first, so segment, still default(U) before
                        // the first item, is never the target of Equals.
                        if (segmentBuffer == null || !segment.Equals(thisSegment))
                        {
                            // Completing the old segment's buffer lets the reader of that inner
                            // pipeline finish before the next one starts filling.
                            if (segmentBuffer != null) segmentBuffer.CompleteAdding();
                            segment = thisSegment;
                            segmentBuffer = new BlockingCollection<T>(innerBufferSize);
                            // Inner pipelines have no task of their own and link back to this
                            // stage, so their enumerators wait on the upstream tasks when they
                            // end.
                            var nextPipelineStage = new Pipeline<T>(this, segmentBuffer, null);
                            // Blocks once outerBufferSize inner pipelines are waiting to be
                            // consumed.
                            outputBuffer.Add(nextPipelineStage, token);
                        }

                        segmentBuffer.Add(item, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    // It's OK
                }
                catch (Exception)
                {
                    CancellationTokenSource.Cancel();
                    throw;
                }
                finally
                {
                    // Closes the last open segment as well as the outer buffer, including after
                    // cancellation or failure.
                    if (segmentBuffer != null) segmentBuffer.CompleteAdding();
                    outputBuffer.CompleteAdding();
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Current);

            return new Pipeline<Pipeline<T>>(this, outputBuffer, task);
        }
    }
}
