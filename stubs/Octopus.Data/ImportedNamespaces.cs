// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
// Namespaces of the library that this program's files import (a using line) while calling nothing in them
// that the stand-in does not already hold elsewhere. A namespace exists only through a type declared in it,
// so each one gets an empty internal class: callers cannot see or use it, and it does no work.

namespace Octopus.Data.Attributes
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Confidentiality
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Formats
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Model.AutoMapper
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Model.Foundation.Attachments
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Model.Versioned
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.ResourceMapping
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Resources.Validation
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Sql.EntityFramework
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.BuildingBlocks
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.Configuration.Util
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.Database.Reflection
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.EntityFramework.DomainEvents
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.Persistence
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Storage.User.V1
{
    internal static class ImportedNamespace
    {
    }
}

namespace Octopus.Data.Util
{
    internal static class ImportedNamespace
    {
    }
}
