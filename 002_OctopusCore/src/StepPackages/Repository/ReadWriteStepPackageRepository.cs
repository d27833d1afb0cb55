using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.StepPackages;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.StepPackages.Repository
{
    /// <summary>
    /// Stores a step package once; a package already present, or inserted concurrently by another
    /// writer, is skipped without error.
    /// </summary>
    public class ReadWriteStepPackageRepository : ReadOnlyStepPackageRepository, IReadWriteStepPackageRepository
    {
        /// <summary>
        /// SQL Server error number raised when an insert violates a unique key or primary key
        /// constraint.
        /// </summary>
        const int SqlServerUniqueConstraintErrorNumber = 2627;

        public ReadWriteStepPackageRepository(IRawRelationalStore rawRelationalStore, StepPackageMetadataReader metadataReader)
            : base(rawRelationalStore, metadataReader)
        {
        }

        public async Task Store(StepPackageIdentifier identifier, IStepPackageMetadata metadata, byte[] zipStream, CancellationToken cancellationToken)
        {
            // ReadCommitted does not stop another writer inserting the same Id between the
            // existence check and the insert, so the duplicate-key catches below remain necessary.
            using (var txn = await RawRelationalStore.BeginTransactionAsync($"{GetType().Name}", cancellationToken, IsolationLevel.ReadCommitted))
            {
                // Camel-case property names and the version converter fix the stored JSON shape,
                // so changing these settings changes what readers of this column receive.
                var serializedMetadata = JsonConvert.SerializeObject(metadata,
                                                                     new JsonSerializerSettings
                                                                     {
                                                                         ContractResolver = new CamelCasePropertyNamesContractResolver(),
                                                                         Converters = new List<JsonConverter>
                                                                         {
                                                                             new OctopusVersionConverter()
                                                                         }
                                                                     });

                var document = new StepPackageDocument(identifier, serializedMetadata, zipStream);

                // Check if package already exists before attempting to insert
                var existingDoc = await txn.Query<StepPackageDocument>()
                    .Where(doc => doc.Id == document.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                // Returning without commit disposes the transaction unused; nothing has been
                // written.
                if (existingDoc != null)
                    return;

                // Three catches cover the same duplicate-key outcome whether it surfaces raw,
                // wrapped in another exception, or translated by the store.
                try
                {
                    await txn.InsertAsync(document, cancellationToken);
                    // Commit only follows a successful insert; after a caught duplicate the
                    // transaction is disposed uncommitted.
                    await txn.CommitAsync(cancellationToken);
                }
                catch (SqlException ex) when (ex.Number == SqlServerUniqueConstraintErrorNumber)
                {
                    // Unique constraint violation, although the existing document was not found above
                    // This might happen in a case of a race condition
                    // Ignore the error because the package is already stored in the database by another thread
                }
                catch (Exception ex) when (ex.InnerException is SqlException inner && inner.Number == SqlServerUniqueConstraintErrorNumber)
                {
                    // Ignore the error because the package is already stored in the database by another thread
                }
                catch (UniqueConstraintViolationException)
                {
                    // Ignore the error because the package is already stored in the database by another thread
                }
            }
        }
    }
}
