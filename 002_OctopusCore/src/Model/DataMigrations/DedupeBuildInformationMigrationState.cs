/*
 * Tracks the progress of a migration that works through deployments one at a time. It holds a
 * total count, a processed count and a flag that marks whether the total has been counted. All
 * three sit in one immutable JsonData record, which setters replace with changed copies and which
 * is stored as the single "Json" column. DeploymentProcessed advances the count, and
 * GetPercentComplete reads it back as a percentage.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Database.ValueConverters;

namespace Octopus.Core.Model.DataMigrations;

public class DedupeBuildInformationMigrationState : DataMigrationState, IAmExcludedFromAuditFilterDocumentTypes
{
    public const string JsonColumnName = "Json";

    public override string Type
    {
        get => "DedupeBuildInformationMigration";
        protected set { }
    }

    public override int Ordinal => 4;

    public override decimal GetPercentComplete()
    {
        // Before initialization the total is not meaningful, so progress is 0 whatever the counts
        // hold.
        if (!HasMigrationInitialized)
        {
            return 0M;
        }
        
        // A nonzero total gives a ratio: 30 processed of 120 gives 30 / 120 * 100 = 25. An
        // initialized total of 0 means there is nothing to do, so the method reports 100.
        if (TotalDeployments != 0)
        {
            return ((decimal)DeploymentsProcessed / TotalDeployments) * 100;
        }
        return 100;
    }

    [NotMapped]
    public int TotalDeployments
    {
        get => Json.TotalDeployments;
        set => Json = Json with { TotalDeployments = value };
    }

    [NotMapped]
    public int DeploymentsProcessed
    {
        get => Json.DeploymentsProcessed;
        set => Json = Json with { DeploymentsProcessed = value };
    }

    /// <summary>
    /// This is computed from the total and has no backing field, so it is never stored.
    /// </summary>
    public bool ShouldPerformMigration => TotalDeployments > 0;

    [NotMapped]
    public bool HasMigrationInitialized
    {
        get => Json.HasMigrationInitialized;
        set => Json = Json with { HasMigrationInitialized = value };
    }

    public void DeploymentProcessed()
    {
        // The increment goes through the setter, so it replaces Json with a copy whose count is
        // one higher.
        DeploymentsProcessed++;
    }

    protected JsonData Json { get; set; } = new();

    public record JsonData
    {
        public JsonData() { }

        public int TotalDeployments { get; init; }
        public int DeploymentsProcessed { get; init; }
        /// <summary>
        /// This flag tells "counted and found zero" apart from "not counted yet", because both
        /// leave TotalDeployments at 0.
        /// </summary>
        public bool HasMigrationInitialized { get; init; }
    }
}

public class DedupeBuildInformationMigrationStateEntityTypeConfiguration : IEntityTypeConfiguration<DedupeBuildInformationMigrationState>
{
    readonly JsonValueConverter<DedupeBuildInformationMigrationState.JsonData> jsonValueConverter;

    public DedupeBuildInformationMigrationStateEntityTypeConfiguration(
        JsonValueConverter<DedupeBuildInformationMigrationState.JsonData> jsonValueConverter)
    {
        this.jsonValueConverter = jsonValueConverter;
    }

    public void Configure(EntityTypeBuilder<DedupeBuildInformationMigrationState> builder)
    {
        builder.Property(DedupeBuildInformationMigrationState.JsonColumnName)
            .HasColumnName(DedupeBuildInformationMigrationState.JsonColumnName)
            .HasConversion(this.jsonValueConverter);
    }
}
