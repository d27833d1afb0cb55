// Stand-in for the Octopus.Git library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics.ExceptionErrorMapping;

namespace Octopus.Git;

/// <summary>
/// The git library's shared error mapper: the programs link their own mappers to it as children,
/// so a git failure is described by the registrations they add.
/// </summary>
public static class GitExceptionErrorMapper
{
    public static ExceptionErrorMapper Instance { get; } = new();
}
