/*
 * Wraps the runtime used for calls between server nodes so it can be injected apart from the main
 * IHalibutRuntime; disposing the wrapper disposes that runtime.
 */
using System;
using System.Threading.Tasks;
using Halibut;

namespace CalvaDor.Communications.Diagnostics;

public class CrossClusterHalibutRuntime : IAsyncDisposable
{
    public CrossClusterHalibutRuntime(IHalibutRuntime runtime)
    {
        Runtime = runtime;
    }

    public IHalibutRuntime Runtime { get; }

    public async ValueTask DisposeAsync() => await Runtime.DisposeAsync();
}
