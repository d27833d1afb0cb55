// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;

namespace Octopus.Shared.Time;

/// <summary>Measures elapsed time; an interface so the code that waits on it can be driven in other ways.</summary>
public interface IStopWatch
{
    void Start();
    void Stop();
    void Restart();
    void Reset();
    bool IsRunning { get; }
    TimeSpan Elapsed { get; }
    double ElapsedTotalMinutes { get; }
}

public class StopWatch : IStopWatch
{
    readonly Stopwatch stopwatch = new();

    public void Start() => stopwatch.Start();
    public void Stop() => stopwatch.Stop();
    public void Restart() => stopwatch.Restart();
    public void Reset() => stopwatch.Reset();
    public bool IsRunning => stopwatch.IsRunning;
    public TimeSpan Elapsed => stopwatch.Elapsed;
    public double ElapsedTotalMinutes => stopwatch.Elapsed.TotalMinutes;
}
