using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Persistence
{
    [UsedImplicitly]
    public static class ProcessExecutionIdPropertyAdder
    {
        /// <summary>
        /// Column and shadow property name shared with the migration default-constraint naming.
        /// </summary>
        public const string ProcessExecutionIdPropertyName = "ProcessExecutionId";
        
        /// <summary>
        /// Run from model building, after all entity types are registered, so every table gets the
        /// column.
        /// </summary>
        public static void AddProcessExecutionIdShadowPropertyToAllEligibleEntities(ModelBuilder modelBuilder)
        {
            // This is impossible to unit test since the model builder is internal to EF
            // While we could write our own that replicates the algorithm, and test that,
            // it's mostly a dance to the code itself (e.g. we just call the extension method in OnModelCreating)
            // Since we are using Sql Server directly to validate the model is what we expect (with tests),
            // we are confident that we are actually testing this thoroughly.
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Owned types stored inline and derived types are skipped so they never get a
                // duplicate column.
                if (ShouldAddProcessExecutionIdShadowPropertyToEntity(entity))
                {
                    AddProcessExecutionIdShadowPropertyToEntity(entity);
                }
            }
        }

        static bool ShouldAddProcessExecutionIdShadowPropertyToEntity(IMutableEntityType entityType)
        {
            if (!IsEntitySavedInDatabase(entityType))
            {
                return false;
            }

            if (DoesEntityAlreadyHaveProcessExecutionIdProperty(entityType))
            {
                return false;
            }

            if (CheckIfEntityExtendsBaseClassThatWillGetShadowProcessExecutionId(entityType))
            {
                return false;
            }

            return true;
        }

        static void AddProcessExecutionIdShadowPropertyToEntity(IMutableEntityType entityType)
        {
            // Shadow property: it exists in the table and change tracker but not on the CLR class.
            var shadowProcessExecutionIdProperty = entityType.AddProperty(ProcessExecutionIdPropertyName, typeof(ProcessExecutionId));
            // 450 keeps the column within the SQL Server index key size limit for nvarchar, so it
            // can be indexed.
            shadowProcessExecutionIdProperty.SetMaxLength(450);
            shadowProcessExecutionIdProperty.IsNullable = false;

            //Add index to shadow property, should make lookup more performant
            if (entityType.FindIndex(shadowProcessExecutionIdProperty) == null)
            {
                // An index is added only if none already covers this property, avoiding duplicates
                // on repeated runs.
                entityType.AddIndex(new List<IMutableProperty> { shadowProcessExecutionIdProperty });
            }
        }

        /// <summary>
        /// Indicates if an entity type should be saved in the database.
        /// </summary>
        /// <param name="entityType">The entity type to check.</param>
        /// <returns>True if the entity should be stored as its own entity in the database, false otherwise.</returns>
        static bool IsEntitySavedInDatabase(IReadOnlyEntityType entityType)
        {
            // Primary key is needed to identify an entity in the database
            if (entityType.FindPrimaryKey() == null)
            {
                return false;
            }
            
            // If the entity is owned, we need to determine if it is owned directly or owned by a collection.
            if (entityType.IsOwned())
            {
                // A single owned reference shares its owner's row, so only collections of owned
                // types get their own table.
                var ownerToDependent = entityType.FindOwnership()?.PrincipalToDependent;
                
                return ownerToDependent?.IsCollection ?? false;
            }
            
            // If an entity is not owned, it is just a normal entity and is stored as its own entity in database.
            return true;
        }

        static bool DoesEntityAlreadyHaveProcessExecutionIdProperty(IReadOnlyEntityType entityType)
        {
            return entityType.FindProperty(ProcessExecutionIdPropertyName) != null;
        }

        static bool CheckIfEntityExtendsBaseClassThatWillGetShadowProcessExecutionId(IReadOnlyEntityType entityType)
        {
            // This is assuming that the base class will get the shadow ProcessExecutionId Property
            // If the base class does not get the shadow ProcessExecutionId Property then an exception 
            // will be thrown in the inheriting entity because it will not be able to find the 
            // ProcessExecutionId Property.
            return entityType.BaseType != null;
        }
    }
}
