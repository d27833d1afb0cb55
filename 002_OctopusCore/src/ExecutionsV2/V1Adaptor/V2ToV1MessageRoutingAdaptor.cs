/*
 * Chains side effects and events by passing each side effect to an integrator that yields an
 * event, and each event to a handler that may yield a further side effect. It works in rounds
 * until a round produces no new side effects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.ExecutionsV2.V1Adaptor;

public class V2ToV1MessageRoutingAdaptor
{
    public static async Task RouteMessages(
        ISideEffect sideEffect,
        Func<ISideEffect, Task<IEvent>> callIntegrator,
        Func<IEvent, Task<ISideEffect>> callHandler,
        CancellationToken cancellationToken)
    {
        // A null starting side effect returns at once without calling either delegate.
        if (sideEffect == null)
            return;

        var currentSideEffects = new List<ISideEffect>();

        currentSideEffects.Add(sideEffect);

        // Each round first converts every pending side effect to an event, one at a time and in
        // order, and only then runs the handler on every event. Null handler results are dropped,
        // so the loop ends on the first round where no handler returns a side effect.
        while (currentSideEffects.Count != 0)
        {
            var currentPipelineEvents = new List<IEvent>();

            foreach (var se in currentSideEffects)
            {
                currentPipelineEvents.Add(await callIntegrator(se));
            }

            currentSideEffects.Clear();

            foreach (var e in currentPipelineEvents)
            {
                var newSideEffect = await callHandler(e);
                if (newSideEffect != null)
                    currentSideEffects.Add(newSideEffect);
            }
        }
    }

    /// <summary>
    /// Typed wrapper over the same loop. Casting back to T in the integrator holds because each
    /// side effect in the loop is either the starting value or a handler result, and both are T.
    /// </summary>
    public static async Task RouteMessages<T>(
        T sideEffect,
        Func<T, Task<IEvent>> callIntegrator,
        Func<IEvent, Task<T>> callHandler,
        CancellationToken cancellationToken) where T : ISideEffect
    {
        await RouteMessages((ISideEffect)sideEffect,
              async (si) => await callIntegrator((T)si),
              async (e) => await callHandler(e),
              cancellationToken);
    }
}
