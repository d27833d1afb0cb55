/*
 * Lets callers observe pipeline behaviours. Decorate wraps a behaviour so that, around its Invoke,
 * the Any callbacks fire for every context and the Incoming callbacks fire only for incoming
 * logical message contexts. A counter on the hooks object gives each call its nesting depth.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus.Pipeline;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class EndpointBehaviorHooks
{
    /// <summary>
    /// Structs, so an unset HookCallbacks has null callbacks; each is checked with ?. before use.
    /// </summary>
    public HookCallbacks Incoming;
    public HookCallbacks Any;
    /// <summary>
    /// Shared by every decorator created from this hooks object and updated with Interlocked, so
    /// concurrent calls never lose an increment.
    /// </summary>
    private int executionDepth;

    public HookBehaviorDecorator<TContext> Decorate<TContext>(IBehavior<TContext, TContext> behavior)
        where TContext : IBehaviorContext
    {
        return new HookBehaviorDecorator<TContext>(this, behavior);
    }

    public struct HookCallbacks
    {
        public Action<IBehavior, IBehaviorContext, int> BeforeBehaviorInvoked { get; set; }
        public Action<IBehavior, IBehaviorContext, int> AfterBehaviorInvoked { get; set; }
    }

    public class HookBehaviorDecorator<TContext>(
        EndpointBehaviorHooks hooks,
        IBehavior<TContext, TContext> behavior)
        : IBehavior<TContext, TContext>
        where TContext : IBehaviorContext
    {
        public async Task Invoke(TContext context, Func<TContext, Task> next)
        {
            // Increment returns the new count, so the outermost call gets depth 0 and a behaviour
            // invoked inside it gets 1.
            var depth = Interlocked.Increment(ref hooks.executionDepth) - 1;
            try
            {
                if (context is IIncomingLogicalMessageContext)
                    hooks.Incoming.BeforeBehaviorInvoked?.Invoke(behavior, context, depth);

                hooks.Any.BeforeBehaviorInvoked?.Invoke(behavior, context, depth);

                // If the behaviour throws, neither After callback runs, but the finally block
                // still lowers the depth.
                await behavior.Invoke(context, next);

                hooks.Any.AfterBehaviorInvoked?.Invoke(behavior, context, depth);

                if (context is IIncomingLogicalMessageContext)
                    hooks.Incoming.AfterBehaviorInvoked?.Invoke(behavior, context, depth);
            }
            finally
            {
                Interlocked.Decrement(ref hooks.executionDepth);
            }
        }
    }
}
