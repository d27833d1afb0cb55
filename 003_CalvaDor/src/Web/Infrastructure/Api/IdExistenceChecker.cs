using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using CommandParameterValues = Octopus.Core.RelationalStorage.CommandParameterValues;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    // Checks that types with Id properties refer to entities that actually exist, and returns errors
    // If an id is missing. Similar to foreign key relationships that we don't have.
    // By default, checks are space aware, requiring the referenced id to be in the same space as the
    // source document, or a global (null SpaceId) document.
    public static class IdExistenceChecker
    {
        const string SpaceIdParameterName = "space_id";

        static readonly Func<NamedId, string> DefaultErrorBaker = namedId => $"\"{namedId.Id}\" provided for {namedId.PropertyName}";

        public static string[] GetMissingIdErrors(
            object sourceDocument,
            IReadOnlyCollection<NamedId> idValues,
            IOctopusQueryExecutor transaction)
        {
            if (!idValues.Any())
            {
                return new string[0];
            }

            // Documents without a space are checked as global, so only references with a null
            // SpaceId count as found.
            var spaceId = sourceDocument is IHaveSpace aSpace ? aSpace.SpaceId : null;
            return GetMissingIdErrors(
                spaceId,
                idValues,
                transaction,
                DefaultErrorBaker);
        }

        public static string[] GetMissingIdErrors(
            string sourceSpaceId,
            IReadOnlyCollection<NamedId> idValues,
            IOctopusQueryExecutor transaction,
            Func<NamedId, string> errorBaker)
        {
            if (!idValues.Any())
            {
                return new string[0];
            }

            var referencesFound = new ReferenceCollection();

            // Are the references obeying our inter-model reference rule - not in a different space
            foreach (var batch in idValues.Select(v => v.Id).BatchWithBlockSize(500))
            {
                var parameters = new CommandParameterValues
                {
                    { "ids", batch }
                };
                if (sourceSpaceId != null)
                {
                    parameters.Add(SpaceIdParameterName, sourceSpaceId);
                }

                transaction.DbContext.Database.ExecuteReader(
                    $@"SELECT [Id] from [IdsInUse] WITH (NOLOCK) WHERE ([Id] IN @ids) AND ({ObeysInterModelReferenceLawsExpression(sourceSpaceId)})",
                    parameters,
                    (IDataReader reader) =>
                    {
                        using (reader)
                            while (reader.Read())
                                referencesFound.Add((string)reader[0]);
                    });
            }

            // Every NamedId whose Id was not found yields one error, so a missing id listed under
            // two properties gives two errors.
            var organisedResults = idValues.Where(v => !referencesFound.Contains(v.Id)).Select(errorBaker).ToArray();
            return organisedResults;
        }

        /// <summary>
        /// A spaced source may reference its own space or global records; a global source may
        /// reference only global records.
        /// </summary>
        static string ObeysInterModelReferenceLawsExpression(string sourceSpaceId)
        {
            if (sourceSpaceId == null)
            {
                return "[SpaceId] is null";
            }
            var result = $"[SpaceId] = @{SpaceIdParameterName}";
            result += " OR [SpaceId] is null";
            return result;
        }
    }

    public class NamedId
    {
        public string PropertyName { get; set; }
        public string Id { get; set; }
    }
}
