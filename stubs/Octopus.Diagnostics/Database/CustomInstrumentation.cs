// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;

namespace Octopus.Diagnostics.Database;

/// <summary>
/// Watches every diagnostic listener in the process and subscribes to each the observer the factory
/// gives for it (null: that listener is left alone). Initialise starts watching; Dispose stops it
/// and drops every subscription.
/// </summary>
public class CustomInstrumentation : IObserver<DiagnosticListener>, IDisposable
{
    readonly Func<DiagnosticListener, IObserver<KeyValuePair<string, object?>>?> observerFor;
    readonly List<IDisposable> subscriptions = new();
    readonly object sync = new();
    IDisposable? allListenersSubscription;
    bool disposed;

    public CustomInstrumentation(Func<DiagnosticListener, IObserver<KeyValuePair<string, object?>>?> observerFor)
    {
        this.observerFor = observerFor ?? throw new ArgumentNullException(nameof(observerFor));
    }

    public void Initialise()
    {
        lock (sync)
        {
            if (disposed || allListenersSubscription != null) return;
        }

        // Listeners that already exist are reported at once, from inside Subscribe.
        var subscription = DiagnosticListener.AllListeners.Subscribe(this);
        lock (sync)
        {
            if (disposed) subscription.Dispose();
            else allListenersSubscription = subscription;
        }
    }

    public void OnNext(DiagnosticListener listener)
    {
        var observer = observerFor(listener);
        if (observer == null) return;

        var subscription = listener.Subscribe(observer);
        lock (sync)
        {
            if (disposed)
            {
                subscription.Dispose();
                return;
            }
            subscriptions.Add(subscription);
        }
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }

    public void Dispose()
    {
        IDisposable[] toDispose;
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            toDispose = subscriptions.Append(allListenersSubscription).OfType<IDisposable>().ToArray();
            subscriptions.Clear();
            allListenersSubscription = null;
        }

        foreach (var subscription in toDispose)
            subscription.Dispose();
    }
}
