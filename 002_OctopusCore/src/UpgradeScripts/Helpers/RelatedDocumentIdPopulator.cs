/*
 * Reads documents with a select query given by the subclass, parses each row's JSON text, asks the
 * subclass for the related document ids and writes them back with the subclass's update query.
 * Execute loops over the reader and hands each row to UpdateRelatedDocumentIds. That method calls
 * the abstract GetRelatedDocumentIds, then UpdateDatabase, which formats the ids with
 * ToReferenceCollectionFormat and runs the update on a separate command. A row that throws is
 * logged and the loop goes on to the next row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;

namespace Octopus.Core.UpgradeScripts.Helpers;

public abstract class RelatedDocumentIdPopulator : DbCommandUpgradeScript
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.Logger.ForContext<RelatedDocumentIdPopulator>();
    private readonly string selectQuery;
    private readonly string updateQuery;
    private readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

    /// <summary>
    /// selectQuery must return the document id as column 0 and its JSON text as column 1.
    /// updateQuery must use parameters named RelatedDocumentIds and Id, which are the names
    /// UpdateDatabase binds.
    /// </summary>
    protected RelatedDocumentIdPopulator(string selectQuery, string updateQuery)
    {
        this.selectQuery = selectQuery;
        this.updateQuery = updateQuery;
    }

    public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
    {
        using (var cmd = commandFactory())
        {
            cmd.CommandText = selectQuery;

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A failure on one document is logged and swallowed, so one bad row does not
                    // stop the rest; the log argument is not used.
                    try
                    {
                        UpdateRelatedDocumentIds(reader, commandFactory);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "{Message}", e.Message);
                    }
                }
            }
        }
    }

    private void UpdateRelatedDocumentIds(IDataReader record, Func<IDbCommand> commandFactory)
    {
        var id = record.GetString(0);

        Logger.Information("Updating related document ids for {DocumentId}", id);

        dynamic jsonDocument = JsonConvert.DeserializeObject(record.GetString(1), jsonSettings);

        var documentIds = GetRelatedDocumentIds(jsonDocument);

        // Documents with no related ids are not updated, so their column keeps whatever value it
        // had.
        if (documentIds.Count > 0)
        {
            UpdateDatabase(commandFactory, id, documentIds);
        }
    }

    /// <summary>
    /// Null input adds nothing; otherwise each element is added as its ToString() text. Duplicates
    /// are kept unless the collection itself rejects them.
    /// </summary>
    public static void AddRelatedDocuments(ICollection<string> relatedDocumentIds, dynamic documentIds)
    {
        if (documentIds == null)
        {
            return;
        }

        foreach (var documentId in documentIds)
        {
            relatedDocumentIds.Add(documentId.ToString());
        }
    }

    protected abstract ICollection<string> GetRelatedDocumentIds(dynamic jsonObject);

    /// <summary>
    /// Each value is wrapped in pipes on both sides, for example ["A","B"] gives "|A|B|". An empty
    /// collection gives string.Empty rather than "|".
    /// </summary>
    public static string ToReferenceCollectionFormat(ICollection<string> values)
    {
        if (values.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.Append("|");

        foreach (var value in values)
        {
            builder.Append(value);
            builder.Append("|");
        }

        return builder.ToString();
    }

    private void UpdateDatabase(Func<IDbCommand> commandFactory, string id, ICollection<string> relatedDocumentIds)
    {
        using (var cmd = commandFactory())
        {
            cmd.CommandText = updateQuery;

            var relatedDocIdsParameter = cmd.CreateParameter();
            relatedDocIdsParameter.ParameterName = "RelatedDocumentIds";
            relatedDocIdsParameter.Value = ToReferenceCollectionFormat(relatedDocumentIds);
            cmd.Parameters.Add(relatedDocIdsParameter);

            var idParameter = cmd.CreateParameter();
            idParameter.ParameterName = "Id";
            idParameter.Value = id;
            cmd.Parameters.Add(idParameter);

            cmd.ExecuteNonQuery();
        }
    }
}
