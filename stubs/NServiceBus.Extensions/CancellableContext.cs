// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: the CancellationToken of a pipeline or handler context.
using NServiceBus.Extensibility;

// In NServiceBus 8+ every pipeline context (handler contexts included) carries the token that is
// cancelled when the endpoint stops. 7.0.1 has no such token and never cancels a message in flight,
// so the token is whatever the code that runs the pipeline put into the context's bag, and
// CancellationToken.None (never cancelled, as 7.0.1 behaves) when nothing did.
// Declared outside any namespace: in 8+ the property is a member of the context itself, visible
// wherever the context type is.
public static class NServiceBusContextCancellationToken
{
    extension(IExtendable context)
    {
        public CancellationToken CancellationToken =>
            context.Extensions.TryGet(out CancellationToken token) ? token : CancellationToken.None;
    }
}
