using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Persistence.Database.ValueConverters;

public class SemanticVersionValueConverter : ValueConverter<SemanticVersion, string>
{
    /// <summary>
    /// Stored as the version's text and parsed back keeping the parts as written.
    /// </summary>
    public SemanticVersionValueConverter() : base(version => version.ToString(), str => VersionFactory.CreateSemanticVersion(str, true))
    {
    }
}
