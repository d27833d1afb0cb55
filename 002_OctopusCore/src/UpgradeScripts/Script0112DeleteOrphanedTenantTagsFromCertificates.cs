/*
 * Removes tag ids from each certificate's TenantTags column when no tag set still defines them.
 * Execute reads every certificate with a non-empty TenantTags value into an id-to-tags map and
 * loads the JSON of every tag set. It collects all tag ids from those tag sets and intersects each
 * certificate's pipe-delimited tag list with them. It then writes the result back with one UPDATE
 * per certificate, so a certificate whose tags have all gone ends up with an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DbUp.Engine.Output;
using Newtonsoft.Json.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts;

public class Script0112DeleteOrphanedTenantTagsFromCertificates : DbCommandUpgradeScript
{
    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        log.LogInformation("Deleting orphaned tenant tags from certificates.");

        var certificatesThatReferencedTenantTags = GetCertificatesThatReferencedTenantTags(commandFactory);
        var tagSetJsons = GetTagSetJsons(commandFactory);
        var theRightCertificatesAndTenantTags = CalculateTheRightTenantTags(certificatesThatReferencedTenantTags, tagSetJsons);

        UpdateTenantTags(commandFactory, theRightCertificatesAndTenantTags);
    }

    /// <summary>
    /// Public and free of database access, so the filtering can be exercised with plain
    /// dictionaries and JSON strings.
    /// </summary>
    public Dictionary<string, string> CalculateTheRightTenantTags(
        Dictionary<string, string> certificatesThatReferencedTenantTags,
        IEnumerable<string> tagsetJsons)
    {
        var tagIds = GetTagIds(tagsetJsons);
        var certAndRightTenants = new Dictionary<string, string>();
        foreach (var pair in certificatesThatReferencedTenantTags)
        {
            // Splitting "|A|Gone|" gives "", "A", "Gone", "". Intersect drops the empty ends and
            // any unknown ids, removes duplicates, and keeps the certificate's own order. With A
            // known, the result is "|A|".
            var idsToKeep = pair.Value.Split('|').Intersect(tagIds).ToArray();
            // Keys come from a dictionary, so Add never meets a duplicate. The leading and
            // trailing pipes restore the stored "|a|b|" shape.
            certAndRightTenants.Add(pair.Key, idsToKeep.Length > 0 ? $"|{string.Join('|', idsToKeep)}|" : "");
        }

        return certAndRightTenants;
    }

    private void UpdateTenantTags(Func<IDbCommand> commandFactory, Dictionary<string, string> theRightCertAndTenantTagsPair)
    {
        // Every certificate read is rewritten, including those whose tags were already all valid.
        foreach (var pair in theRightCertAndTenantTagsPair)
        {
            using var command = commandFactory();
            command.CommandText = "UPDATE dbo.Certificate SET TenantTags = @TenantTags WHERE Id = @Id";

            var tenantTags = command.CreateParameter();
            tenantTags.ParameterName = "TenantTags";
            tenantTags.Value = pair.Value;
            command.Parameters.Add(tenantTags);

            var certId = command.CreateParameter();
            certId.ParameterName = "Id";
            certId.Value = pair.Key;
            command.Parameters.Add(certId);
            command.ExecuteNonQuery();
        }
    }

    Dictionary<string, string> GetCertificatesThatReferencedTenantTags(Func<IDbCommand> commandFactory)
    {
        // Comparing with != '' in SQL leaves out NULL rows as well as empty ones. ToDictionary
        // relies on Id being unique.
        return commandFactory
            .Execute("SELECT Id, TenantTags FROM dbo.Certificate WHERE TenantTags != ''")
            .ToDictionary(row => (string)row[0], row => (string)row[1]);
    }

    IEnumerable<string> GetTagSetJsons(Func<IDbCommand> commandFactory)
    {
        return commandFactory
            .Execute("SELECT JSON FROM dbo.TagSet")
            .Select(row => (string)row[0]);
    }

    string[] GetTagIds(IEnumerable<string> tagsetJsons)
    {
        // Tag sets without a Tags property, or whose Tags value is not an array, are skipped. Tags
        // whose Id value is null are dropped, and ids from all tag sets are merged into one flat
        // array.
        return tagsetJsons
            .Select(JObject.Parse)
            .Select(ts => ts.Property("Tags"))
            .Select(tagsProperty => tagsProperty?.Value as JArray)
            .WhereNotNull()
            .SelectMany(tags => tags.Select(tag => tag as JObject))
            .Select(tag => tag.Property("Id"))
            .Select(idProperty => (string)idProperty.Value)
            .WhereNotNull()
            .ToArray();
    }
}
