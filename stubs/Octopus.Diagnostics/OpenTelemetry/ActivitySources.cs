// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;

namespace Octopus.Diagnostics.OpenTelemetry;

/// <summary>
/// The tracing sources the program starts its activities from. A tracer provider listens to them by
/// the names in <see cref="DesiredActivitySourceMatchers"/>.
/// </summary>
public static class ActivitySources
{
    const string Prefix = "Octopus.";

    public static readonly ActivitySource Default = new(Prefix + "Default");
    public static readonly ActivitySource Startup = new(Prefix + "Startup");
    public static readonly ActivitySource DataAccess = new(Prefix + "DataAccess");
    public static readonly ActivitySource TaskQueue = new(Prefix + "TaskQueue");
    public static readonly ActivitySource Tasks = new(Prefix + "Tasks");
    public static readonly ActivitySource RunningTask = new(Prefix + "RunningTask");
    public static readonly ActivitySource MessageBus = new(Prefix + "MessageBus");
    public static readonly ActivitySource Sagas = new(Prefix + "Sagas");
    public static readonly ActivitySource JobScheduler = new(Prefix + "JobScheduler");
    public static readonly ActivitySource Commands = new(Prefix + "Commands");
    public static readonly ActivitySource PollingClients = new(Prefix + "PollingClients");
    public static readonly ActivitySource Git = new(Prefix + "Git");
    public static readonly ActivitySource Autofac = new(Prefix + "Autofac");

    /// <summary>
    /// Source-name patterns (with * wildcards) that take in every source above and the program's
    /// other sources, whose names share the same prefix.
    /// </summary>
    public static readonly string[] DesiredActivitySourceMatchers = { Prefix + "*" };
}
