// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics.ExceptionErrorMapping;

namespace Octopus.Shared.Diagnostics;

/// <summary>
/// The process-wide list of known failures and what to tell the user about them: the programs
/// register their entries at start-up, and the error handlers ask it before printing a raw exception.
/// </summary>
public static class ExceptionKnowledgeBase
{
    public static ExceptionErrorMapper Instance { get; } = new();
}
