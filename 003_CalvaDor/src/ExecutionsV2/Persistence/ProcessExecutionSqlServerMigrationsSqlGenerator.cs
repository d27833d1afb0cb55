using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;

namespace CalvaDor.ExecutionsV2.Persistence
{
    // Extends SqlServerMigrationsSqlGenerator from
    // https://github.com/dotnet/efcore/blob/main/src/EFCore.SqlServer/Migrations/Internal/SqlServerMigrationsSqlGenerator.cs
    // adding a small amount of functionality so we can generate default value constraints that work well with our add column default value for ProcessExecutionId

    // This code will execute sql like:
    // ALTER TABLE [ExecutionProcesses] ADD [ProcessExecutionId] nvarchar(450) NOT NULL CONSTRAINT [DF_ExecutionProcesses_ProcessExecutionId] DEFAULT N'';
    // Instead of 
    // ALTER TABLE [ExecutionProcesses] ADD [ProcessExecutionId] nvarchar(450) NOT NULL DEFAULT N'';
    // because that does NOT give our DF_ a name that we can reference in future queries.
    // For example, rename the column will not quickly be able to find the dependant default value constraint in SQL Server because it doesn't have the constraint name
    public class ProcessExecutionSqlServerMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        ICommandBatchPreparer commandBatchPreparer)
        : SqlServerMigrationsSqlGenerator(dependencies, commandBatchPreparer)
    {
        /// <summary>
        /// State carried between base-class callbacks: the column being emitted is remembered until
        /// DefaultValue runs.
        /// </summary>
        string? currentColumnName;
        string? currentTableName;

        protected override void ColumnDefinition(
            string? schema,
            string table,
            string name,
            ColumnOperation operation,
            IModel? model,
            MigrationCommandListBuilder builder)
        {
            // Set before base runs, since base calls DefaultValue from within ColumnDefinition.
            currentTableName = table;
            currentColumnName = name;
            
            base.ColumnDefinition(schema, table, name, operation, model, builder);
        }
        
        protected override void Generate(
            AlterColumnOperation operation,
            IModel? model,
            MigrationCommandListBuilder builder)
        {
            // Alter column operations also emit defaults, so the target is recorded here too.
            currentTableName = operation.Table;
            currentColumnName = operation.Name;
            
            base.Generate(operation, model, builder);
        }

        /// <summary>
        /// With no default, nothing is appended, so no constraint name is emitted for NULL
        /// defaults.
        /// </summary>
        protected override void DefaultValue(object? defaultValue, string? defaultValueSql, string columnType, MigrationCommandListBuilder builder)
        {
            // Check if we have table and column names.
            if (!string.IsNullOrEmpty(currentTableName) && !string.IsNullOrEmpty(currentColumnName))
            {
                // Check if we are not going to generate a NULL default value.
                if (defaultValueSql != null || defaultValue != null)
                {
                    // Append a constraint name for a default value constraint is based on the target table name and column, just like SQL Server default for UNIQUE columns.
                    builder.Append($" CONSTRAINT DF_{currentTableName}_{currentColumnName}");
                }
            }

            // The name is appended before base writes DEFAULT, giving "CONSTRAINT DF_Table_Column
            // DEFAULT N''".
            base.DefaultValue(defaultValue, defaultValueSql, columnType, builder);
        }
    }
}
