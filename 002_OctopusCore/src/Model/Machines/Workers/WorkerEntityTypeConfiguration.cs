/*
 * Maps Worker for Entity Framework Core. It stores the private Json field as one converted column,
 * and registers the worker pool id collection as a mapped property.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Persistence.Database.ValueConverters;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Model.Machines.Workers
{
    public class WorkerEntityTypeConfiguration : IEntityTypeConfiguration<Worker>
    {
        private JsonValueComparer<WorkerJsonColumn> comparer;
        private JsonValueConverter<WorkerJsonColumn> converter;

        public WorkerEntityTypeConfiguration(
            JsonValueComparer<WorkerJsonColumn> comparer,
            JsonValueConverter<WorkerJsonColumn> converter )
        {
            this.comparer = comparer;
            this.converter = converter;
        }

        public void Configure(EntityTypeBuilder<Worker> builder)
        {
            // Binds to the field "workerJson" by name. The comparer lets change tracking compare
            // the JSON content, so edits inside the column can be noticed.
            builder.Property("Json").HasField("workerJson").HasConversion(converter, comparer);
            // The explicit generic type makes WorkerPoolIds a mapped property instead of a
            // navigation.
            builder.Property<ReferenceCollection<WorkerPoolId>>(e => e.WorkerPoolIds);
        }
    }
}
