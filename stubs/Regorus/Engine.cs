// Stand-in for the Regorus Rego policy engine (outside code that no registry here serves): written from this program's calls.
// The engine itself (a Rego parser and evaluator in a native library) is not rebuilt here: this is
// a plain stand-in that lets the code run. Creating an engine fails the way a missing native
// library does, which the compliance policy code reports as "the policy engine failed to load".
namespace Regorus;

public sealed class Engine : IDisposable
{
    public Engine()
    {
        throw new DllNotFoundException("Unable to load shared library 'regorus_ffi': this build carries no Rego policy engine.");
    }

    public string? AddPolicy(string path, string rego) => throw NotLoaded();

    public void AddDataJson(string data) => throw NotLoaded();

    public void SetInputJson(string input) => throw NotLoaded();

    public string? EvalRule(string rule) => throw NotLoaded();

    public void SetStrictBuiltinErrors(bool strict) => throw NotLoaded();

    public string? GetAstAsJson() => throw NotLoaded();

    public void Dispose()
    {
    }

    static DllNotFoundException NotLoaded() => new("Unable to load shared library 'regorus_ffi': this build carries no Rego policy engine.");
}
