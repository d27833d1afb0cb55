/*
 * Stores a lease that ties a worker to a task as an EF Core entity whose space id can be changed.
 * PoolId and TakenAt are not mapped as columns. They live in an immutable record held in one Json
 * property, which the configuration class converts with the injected JSON converter.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Machines.Workers;

public class WorkerTaskLease(string id, SpaceId spaceId) : IDocument, ICanChangeSpace
{
    string? name;
    public string Id { get; set; } = id;

    public string Name
    {
        // Falls back to text built from the ids when no name is set or it is blank; for WorkerId
        // W1 and TaskId T7 it reads 'Worker W1 leased to task T7'.
        get => string.IsNullOrWhiteSpace(name) ? $"Worker {WorkerId} leased to task {TaskId}" : name;
        set => name = value;
    }
    public string WorkerId { get; set; } = null!;

    [NotMapped]
    public string PoolId
    {
        get => Json.PoolId;
        // JsonColumn has init-only properties, so each setter replaces the whole record with a
        // copy that changes one value.
        set => Json = Json with { PoolId = value };
    }

    public string TaskId { get; set; } = null!;

    public bool Exclusive { get; set; }

    [NotMapped]
    public DateTime TakenAt
    {
        get => Json.TakenAt;
        set => Json = Json with { TakenAt = value };
    }

    public SpaceId SpaceId { get; private set; } = spaceId;
    public void ChangeSpaceId(SpaceId spaceId)
        => SpaceId = spaceId;

    protected internal record JsonColumn
    {
        public string PoolId { get; init; } = null!;
        /// <summary>
        /// A lease whose TakenAt is never set keeps the local time at which the record was created.
        /// </summary>
        public DateTime TakenAt { get; init; } = DateTime.Now;
    }

    protected JsonColumn Json { get; set; } = new();
}

sealed class WorkerTaskLeaseEntityTypeConfiguration(JsonValueConverter<WorkerTaskLease.JsonColumn> converter)
    : IEntityTypeConfiguration<WorkerTaskLease>
{
    public void Configure(EntityTypeBuilder<WorkerTaskLease> builder)
    {
        builder.Property("Json")
            .HasConversion(converter);

        // Property access mode makes EF read and write Name through the property, so EF sees the
        // fallback name from the getter.
        builder.Property(e => e.Name)
            .UsePropertyAccessMode(PropertyAccessMode.Property);
    }
}

public class WorkerTaskLeaseId : CaseInsensitiveStringTinyType, IIdTinyType
{
    /// <summary>
    /// The constructor is internal, so code outside this assembly gets ids through
    /// ToWorkerTaskLeaseId.
    /// </summary>
    internal WorkerTaskLeaseId(string value) : base(value)
    {
    }
}

public static class WorkerTaskLeaseIdExtensionMethods
{
    /// <summary>
    /// A null string maps to null; the attribute tells the compiler the result is non-null whenever
    /// the input is non-null.
    /// </summary>
    [return: NotNullIfNotNull("value")]
    public static WorkerTaskLeaseId? ToWorkerTaskLeaseId(this string? value)
        => value == null ? null : new WorkerTaskLeaseId(value);
}
