// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Diagnostics;

/// <summary>
/// The kind of a log line. The numbers order the levels: Trace is the lowest (appenders drop details at
/// Trace and below), the plain levels Verbose and Info are 200 or less, and Warning, Error and Fatal
/// are above 200 (a text box logger prefixes those with the category name). The task-log kinds
/// (Planned, Wait, Progress, Finished ...) sit between Info and Warning.
/// </summary>
public enum LogCategory
{
    Trace = 100,
    Verbose = 150,
    Info = 200,
    Planned = 210,
    PlannedFuture = 211,
    Highlight = 220,
    Wait = 230,
    WaitSeconds = 231,
    Progress = 240,
    Process = 245,
    Updated = 250,
    Retry = 255,
    Success = 260,
    Finished = 270,
    ServerTaskChildProgressSkipped = 275,
    Abandon = 280,
    Abandoned = 281,
    Warning = 300,
    Error = 400,
    Fatal = 500
}
