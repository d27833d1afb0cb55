// Stand-in for the Octopus.Diagnostics library (outside code that no registry here serves): written from this program's calls.
// Namespaces of the library that this program's files import (a using line) while calling nothing in them
// that the stand-in does not already hold elsewhere. A namespace exists only through a type declared in it,
// so each one gets an empty internal class: callers cannot see or use it, and it does no work.

namespace Octopus.Diagnostics.Redaction
{
    internal static class ImportedNamespace
    {
    }
}
