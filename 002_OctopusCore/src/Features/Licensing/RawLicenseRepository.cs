/*
 * Reads and writes the current license with raw SQL against the table resolved for License. The
 * license is one row, with Id License.CurrentId, whose JSON column holds a serialized License.
 * Reading pulls the LicenseText property from that JSON, parses it with the feature parsers and
 * rejects keys with schema major version 1 or lower. Writing serializes a new License around the
 * key and upserts that row. Deleting removes the row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Installation;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Links;
using Serilog;

namespace Octopus.Core.Features.Licensing
{
    public class RawLicenseRepository : ILicenseRepository
    {
        private const string LicenseJsonParameterName = "json";
        readonly IRawSqlQueryExecutor queryExecutor;
        private readonly ILogger logger;
        readonly ILicenseFeatureParser[] licenseFeatureParsers;

        /// <summary>
        /// Resolved once in the constructor and used in every query, so all reads and writes target
        /// the same table.
        /// </summary>
        readonly string licenseTableName;

        public RawLicenseRepository(IRawSqlQueryExecutor queryExecutor, ILogger logger, ILicenseFeatureParser[] licenseFeatureParsers, ITableNameProvider tableNameProvider)
        {
            this.queryExecutor = queryExecutor;
            this.logger = logger;
            this.licenseFeatureParsers = licenseFeatureParsers;
            licenseTableName = tableNameProvider.GetTableNameFor<License>();
        }

        /// <summary>
        /// Readiness is judged by the Configuration table existing, not the license table.
        /// </summary>
        public bool IsReadyForLicensing()
        {
            return queryExecutor.TableExists("Configuration");
        }

        /// <summary>
        /// Returns true with a key, or false with an error message. Database errors are logged and
        /// turned into a message instead of being thrown.
        /// </summary>
        [SuppressMessage("CodeSmell", "S3776: Cognitive Complexity", Justification = "This would be a breaking change")]
        public bool TryGetCurrentLicenseKey([NotNullWhen(true)] out LicenseKey? licenseKey, [NotNullWhen(false)] out string? errorMessage)
        {
            // Both outputs start as null so every return leaves them in a defined state.
            licenseKey = null;
            errorMessage = null;

            string? rawLicense;
            try
            {
                rawLicense = GetCurrentRawLicenseText();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load the current license key from the database.");

                errorMessage =
                    "We failed to load the current license key from the database. The details of the error have been written to the CalvaDor logs.";
                return false;
            }

            // When no row exists the raw text is null, and TryParse alone decides whether that
            // counts as a license.
            if (!LicenseKey.TryParse(rawLicense, out licenseKey, out var licenseParseError, licenseFeatureParsers))
            {
                errorMessage = "This is not a valid license for Octopus Deploy. Please contact our support team for assistance. Error message: '" + licenseParseError + "'";

                return false;
            }

            // Matches only a non-null schema version with Major at most 1. For example 1.5 is
            // rejected and 2.0 passes. A null schema version is accepted.
            if (licenseKey.LicenseKeySchemaVersion is { Major: <= 1 })
            {
                errorMessage = "Your license key is for a much older version of Octopus, and must be renewed. You may be eligible for a free upgrade. " + OctoLink.Create("LicenseUpgrade");

                return false;
            }

            return true;
        }

        private string? GetCurrentRawLicenseText()
        {
            var license = queryExecutor.ExecuteScalar<string?>($"SELECT [JSON] FROM [dbo].[{licenseTableName}] WHERE Id = '{License.CurrentId}'");
            // No row for License.CurrentId gives null rather than an error.
            if (license == null)
                return null;

            var licenseObject = JObject.Parse(license);
            // Only the LicenseText property of the stored document is used. The other JSON fields
            // are ignored here.
            return licenseObject["LicenseText"].Value<string>();
        }

        public void SetLicense(LicenseKey licenseKey)
        {
            // A single batch: UPDATE, and if no row was affected then INSERT. The first write
            // creates the row and later writes replace its JSON.
            var query = $"UPDATE [dbo].[{licenseTableName}] SET [JSON] = @{LicenseJsonParameterName} WHERE [Id] = '{License.CurrentId}' IF @@ROWCOUNT=0 INSERT INTO [dbo].[{licenseTableName}] ([Id],[JSON]) VALUES ('{License.CurrentId}',@{LicenseJsonParameterName})";

            // The JSON is sent as the @json parameter, not placed into the SQL text.
            var serializedLicense = JsonConvert.SerializeObject(new License(licenseKey));

            queryExecutor.ExecuteNonQuery(query, new Dictionary<string, object?>
            {
                { LicenseJsonParameterName, serializedLicense }
            });
        }

        public void DeleteConfiguredLicense()
        {
            // With no matching row this deletes nothing and does not fail.
            queryExecutor.ExecuteNonQuery($"DELETE FROM [dbo].[{licenseTableName}] WHERE Id = '{License.CurrentId}'");
        }
    }
}
