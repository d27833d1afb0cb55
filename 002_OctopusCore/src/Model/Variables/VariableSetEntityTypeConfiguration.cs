/*
 * Configures the shared VariableSet table for all its subclasses. Ids are stored as strings of at
 * most 150 characters, and the OwnerType discriminator decides which of five subclasses EF
 * materialises for a row. The nested converter only accepts database ids on write, and on read it
 * turns every stored string back into a VariableSetDatabaseId.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Variables
{
    // This class describes both the schema for the database AND the object model
    internal class VariableSetEntityTypeConfiguration : IEntityTypeConfiguration<VariableSet>
    {
        public void Configure(EntityTypeBuilder<VariableSet> builder)
        {
            // Only VariableSetDatabaseId values can be saved; any other identifier kind makes the
            // converter throw during the write.
            builder.Property(v => v.Id)
                .HasMaxLength(150)
                .HasConversion<VariableSetIdentifierValueConverter>();

            // These come from VariableSet and are the zero/low overhead method for representing inheritance.
            builder
                .HasDiscriminator(v => v.OwnerType)
                .HasValue<ProjectVariables>(VariableSetOwnerType.Project)
                .HasValue<LibraryVariables>(VariableSetOwnerType.LibraryVariableSet)
                .HasValue<DeploymentVariables>(VariableSetOwnerType.Deployment)
                .HasValue<RunbookRunVariables>(VariableSetOwnerType.RunbookRun)
                .HasValue<ProcessTemplateVariables>(VariableSetOwnerType.ProcTemplateProject);
            // IsRowVersion by itself also makes the column a concurrency token;
            // IsConcurrencyToken(false) turns that off, so saves are not rejected when the row
            // version has changed.
            builder.Property(m => m.DataVersion)
                .IsRowVersion()
                .IsConcurrencyToken(false);
        }

        private class VariableSetIdentifierValueConverter : ValueConverter<VariableSetIdentifier, string>
        {
            public VariableSetIdentifierValueConverter()
                : base(v => WriteDatabase(v), v => ReadDatabase(v))
            {
            }

            /// <summary>
            /// For example, a VariableSetGitId reaching this point throws InvalidOperationException
            /// naming its type, so Git-backed sets cannot be persisted through this mapping.
            /// </summary>
            private static string WriteDatabase(VariableSetIdentifier identifier) => identifier switch
            {
                VariableSetDatabaseId dbId => dbId.Value,
                _ => throw new InvalidOperationException($"Cannot persist {identifier.GetType()} to database.")
            };

            /// <summary>
            /// No attempt is made to recognise other identifier kinds; every stored value becomes a
            /// database id.
            /// </summary>
            private static VariableSetIdentifier ReadDatabase(string value) => new VariableSetDatabaseId(value);
        }
    }
}
