/*
 * Persisted state for the task log aggregation migration. It holds only an attempt count, which is
 * stored inside a JSON-backed property.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model;
using Octopus.Core.Model.DataMigrations;

namespace Octopus.Core.Features.DataMigrations;

public class TaskLogAggregationMigrationState : DataMigrationState, IAmExcludedFromAuditFilterDocumentTypes
{
    public const string JsonColumnName = "Json";

    protected JsonData Json { get; set; } = new();

    public override string Type
    {
        get => "TaskLogAggregation";
        protected set { }
    }

    public override int Ordinal => 3;

    [NotMapped]
    public int Attempts
    {
        get => Json.Attempts;
        // Each set replaces the whole JsonData record with a new one, so any other fields added to
        // the record would be reset.
        set => Json = new JsonData { Attempts = value };
    }

    /// <summary>
    /// Progress is always reported as zero.
    /// </summary>
    public override decimal GetPercentComplete()
    {
        return 0;
    }

    public record JsonData
    {
        public int Attempts { get; init; }
    }
}
