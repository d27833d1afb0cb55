// Stand-in for the Octogit library (outside code that no registry here serves): written from this program's calls.
// Namespaces of the library that this program's files import (a using line) while calling nothing in them.
// A namespace exists only through a type declared in it, so each one gets an empty internal class:
// callers cannot see or use it, and it does no work.

namespace Octogit.Extensions
{
    internal static class ImportedNamespace
    {
    }
}
