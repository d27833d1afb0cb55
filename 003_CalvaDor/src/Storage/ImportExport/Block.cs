using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaDor.Storage.ImportExport
{
    /// <summary>
    /// On dispose, the registered actions run in reverse order of registration, like nested finally
    /// blocks.
    /// </summary>
    public sealed class Block : IDisposable
    {
        readonly Stack<Action> unwindStack = new Stack<Action>();

        public void Dispose()
        {
            var exceptionsThrown = new List<Exception>();
            // Every action runs even when an earlier one throws. Failures are collected and
            // rethrown together, using the first failure's message.
            while (unwindStack.Count != 0)
            {
                try
                {
                    var action = unwindStack.Pop();
                    action();
                }
                // if we have multiple exceptions, gather them together and then rethrow
                catch (AggregateException agg)
                {
                    // Nested aggregates are flattened one level, which also unwraps the wrapper
                    // added by Propagate.
                    exceptionsThrown.AddRange(agg.InnerExceptions);
                }
                catch (Exception ex)
                {
                    exceptionsThrown.Add(ex);
                }
            }
            if (exceptionsThrown.Count != 0)
            {
                throw new AggregateException(exceptionsThrown.First().Message, exceptionsThrown);
            }
        }

        // When this block is disposed, run this action
        public void Finally(Action action)
        {
            unwindStack.Push(action);
        }

        // When this block finishes, raise this exception
        public void Propagate(Exception exception)
        {
            Finally(() => { throw new AggregateException(exception); });
        }
    }
}
