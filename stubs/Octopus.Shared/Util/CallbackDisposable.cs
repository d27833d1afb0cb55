// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Util;

/// <summary>Runs the callback when disposed, once, however many times Dispose is called.</summary>
public sealed class CallbackDisposable : IDisposable
{
    Action? callback;

    public CallbackDisposable(Action callback)
    {
        this.callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    public void Dispose() => Interlocked.Exchange(ref callback, null)?.Invoke();
}
