/*
 * Records that a given SemanticVersion was installed on a named node at a given time, keyed by a
 * string id. All four values are set only by the constructor. The empty configuration leaves the
 * whole mapping to EF conventions.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Model.Insights;
using Octopus.Data.Model;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Model.Installation
{
    public class CalvaDorInstallationHistory : IId<string>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        public CalvaDorInstallationHistory(string id, string node, DateTimeOffset installed, SemanticVersion version)
        {
            Id = id;
            Node = node;
            Installed = installed;
            Version = version;
        }

        public string Id { get; private set; }

        public string Node { get; private set; }

        public SemanticVersion Version { get; private set; }

        public DateTimeOffset Installed { get; private set; }
    }
    
    /// <summary>
    /// Configure adds nothing, so column types and the key come from conventions.
    /// </summary>
    public class  CalvaDorInstallationHistoryEntityTypeConfiguration : IEntityTypeConfiguration<CalvaDorInstallationHistory>
    {
        public void Configure(EntityTypeBuilder<CalvaDorInstallationHistory> builder)
        {
        }
    }
}
