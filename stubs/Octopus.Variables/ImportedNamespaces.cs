// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
// Namespaces of the library that this program's files import (a using line) while calling nothing in them
// that the stand-in does not already hold elsewhere. A namespace exists only through a type declared in it,
// so each one gets an empty internal class: callers cannot see or use it, and it does no work.

namespace Octopus.Variables.Conversion
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Converters
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Deployments
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Extensions
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Mapping
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Maps
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Packages
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Sensitive
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Special.Machine
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.StepStatuses
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.StepStatuses.Extensions
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Template.Serialization
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Variables.Templates
{
    internal static class ImportedNamespace
    {
    }
}
