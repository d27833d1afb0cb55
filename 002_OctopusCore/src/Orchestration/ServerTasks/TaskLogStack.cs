/*
 * Tracks the current task log scope for each async flow, so concurrent tasks each see their own
 * correlation chain. BeginScope builds a scope linked to the top scope and its root and checks
 * that the child's correlation id extends the parent's. It then pushes the scope and returns a
 * bookmark whose disposal puts the stack back as it was. Peek gives the innermost scope, which
 * other code uses to find its log.
 */
using System.Collections.Immutable;
using Octopus.Core.Extensions;
using Octopus.Core.Util;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Orchestration.ServerTasks
{
    public class TaskLogStack : ITaskLogStack
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own immutable stack, and pushing replaces the value
        /// rather than changing a shared stack.
        /// </summary>
        readonly AsyncLocal<ImmutableStack<ITaskLogScope>> stack = new();

        public TaskLogStack()
        {
            stack.Value = ImmutableStack<ITaskLogScope>.Empty;
        }

        public IDisposable BeginScope(CorrelationId correlationId)
        {
            var scope = CreateScope(correlationId);
            return Push(scope);
        }

        private ITaskLogScope CreateScope(CorrelationId correlationId)
        {
            // A new scope keeps the root of the top scope, and on an empty stack it becomes its
            // own root.
            return stack.Value.TryPeek(out var previousScope)
                ? new TaskLogScope(correlationId, previousScope, previousScope.Root)
                : new TaskLogScope(correlationId);
        }

        private IDisposable Push(ITaskLogScope taskLogScope)
        {
            if (stack.Value.TryPeek(out var previousScope))
            {
                var parent = previousScope.CorrelationId;
                var child = taskLogScope.CorrelationId;

                if (parent == child)
                    throw new InvalidOperationException("Scope has already been added to the stack")
                        .WithData(nameof(CorrelationId), child)
                        .WithData("ParentCorrelationId", parent);

                // A child id must start with the parent's id: parent "A" allows "A-1" but not "B".
                if (!child.Value.StartsWith(parent.Value))
                    throw new InvalidOperationException("Could not begin child scope for correlationId that doesn't inherit from parent scope.")
                        .WithData(nameof(CorrelationId), child)
                        .WithData("ParentCorrelationId", parent);
            }

            // The bookmark holds the stack from before the push, so disposing it restores exactly
            // that state even if inner scopes were never disposed.
            var tbr = new TaskLogScopeBookmark(this, stack.Value);
            stack.Value = stack.Value.Push(taskLogScope);
            return tbr;
        }

        public ITaskLogScope Peek()
        {
            // Throws when no scope is active, so a BeginScope must come first in the current flow.
            if (!stack.Value.TryPeek(out var taskAndLogStackScope))
                throw new InvalidOperationException("Task log stack empty");

            return taskAndLogStackScope;
        }

        class TaskLogScope : ITaskLogScope
        {
            public TaskLogScope(CorrelationId correlationId)
            {
                CorrelationId = correlationId;
                Root = this;
            }

            public TaskLogScope(CorrelationId correlationId, ITaskLogScope parent, ITaskLogScope root)
            {
                CorrelationId = correlationId;
                Parent = parent;
                Root = root;
            }

            public CorrelationId CorrelationId { get; }


            public ITaskLogScope Parent { get; }

            public ITaskLogScope Root { get; }
        }

        class TaskLogScopeBookmark : IDisposable
        {
            readonly TaskLogStack stack;
            readonly ImmutableStack<ITaskLogScope> previous;

            public TaskLogScopeBookmark(TaskLogStack stack, ImmutableStack<ITaskLogScope> previous)
            {
                this.stack = stack;
                this.previous = previous;
            }

            public void Dispose()
            {
                stack.stack.Value = previous;
            }
        }
    }
}
