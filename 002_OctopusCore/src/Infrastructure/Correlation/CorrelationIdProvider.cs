/*
 * Holds one correlation id per instance, creating a GUID-based id on first read and letting
 * callers replace it later; both paths take the same lock so concurrent readers and adopters see a
 * single value.
 */
using System;
using Octopus.TinyTypes;
using Serilog;

namespace Octopus.Core.Infrastructure.Correlation;

public class CorrelationId(string value) : TinyType<string>(value);

public class CorrelationIdProvider : ICorrelationIdProvider
{
    private readonly object mutex = new();
    private CorrelationId? correlationId;

    public CorrelationId CorrelationId
    {
        get
        {
            lock (mutex)
            {
                if (correlationId is not null)
                {
                    return correlationId;
                }

                // Created only once: later reads return the same id until AdoptCorrelationId
                // replaces it.
                correlationId = TinyType<string>.Create<CorrelationId>(Guid.NewGuid().ToString());
                return correlationId;
            }       
        }        
    }

    public void AdoptCorrelationId(CorrelationId newCorrelationId)
    {
        CorrelationId? oldCorrelationId;
        lock(mutex)
        {
            oldCorrelationId = correlationId;
            correlationId = newCorrelationId;
        }

        // Logging happens outside the lock, and only when an id already existed, so adopting
        // before any read logs nothing.
        if (oldCorrelationId is not null)
        {
            Log.Logger
                .ForContext<CorrelationIdProvider>()
                .Verbose("Operation with {CorrelationId} has adopted {NewCorrelationId}.", oldCorrelationId, newCorrelationId);
        }
    }
}
