using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Versioning;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class VersionValueConverter : ValueConverter<IVersion, string>
{
    /// <summary>
    /// Stored as the version's text and read back as a semantic version that keeps the parts as
    /// written, as the document store's version reader does.
    /// </summary>
    public VersionValueConverter() : base(version => version.ToString()!, str => VersionFactory.CreateSemanticVersion(str, true))
    {
    }
}
