/*
 * Reports which referenced ids are absent from the IdsInUse table, returning one error message per
 * missing id. Every overload returns early on an empty list. The shared path splits the ids into
 * blocks, queries each block, and gathers the ids it finds into one collection. It then maps every
 * requested id not in that collection through an error formatter. The space filter limits matches
 * to ids in the source space or ids with no space, unless the synchronous document overload asks
 * for a cross-space lookup.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Model
{
    public class IdExistenceChecker : IIdExistenceChecker
    {
        private readonly IOctopusDbContextProvider dbContextProvider;

        public IdExistenceChecker(IOctopusDbContextProvider dbContextProvider)
        {
            this.dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// Takes the space from the document only when it implements IMayHaveSpace; otherwise the
        /// lookup runs with a null space, which matches only ids with no space.
        /// </summary>
        public string[] GetMissingIdErrors(object sourceDocument, IReadOnlyCollection<NamedId> idValues, bool crossSpaces = false)
        {
            if (idValues.None())
            {
                return Array.Empty<string>();
            }

            var sourceSpaceId = sourceDocument is IMayHaveSpace mayHaveSpaceDocument ? mayHaveSpaceDocument.SpaceId : null;
            return GetMissingIdErrors(sourceSpaceId, idValues, DefaultErrorBaker, crossSpaces);
        }

        /// <summary>
        /// Uses the default message when errorBaker is null and never performs a cross-space
        /// lookup.
        /// </summary>
        public string[] GetMissingIdErrors(
            SpaceId? sourceSpaceId,
            IReadOnlyCollection<NamedId> idValues,
            Func<NamedId, string> errorBaker = null)
        {
            return GetMissingIdErrors(sourceSpaceId, idValues, errorBaker ?? DefaultErrorBaker, false);
        }

        string[] GetMissingIdErrors(
            SpaceId? sourceSpaceId,
            IReadOnlyCollection<NamedId> idValues,
            Func<NamedId, string> errorBaker,
            bool crossSpace)
        {
            if (idValues.None())
            {
                return Array.Empty<string>();
            }

            var found = new ReferenceCollection();
            // Ids are queried in blocks of 500 so that each IN list stays bounded. Results from
            // all blocks go into one found set before missing ids are computed.
            var batches = idValues.Select(v => v.Id)
                .BatchWithBlockSize(500);
            var dbContext = dbContextProvider.Get();
            foreach (var blockOfIds in batches)
            {
                CommandParameterValues queryParams = new CommandParameterValues
                {
                    { "ids", blockOfIds }
                };
                // The space parameter is bound only when a space exists, which matches the
                // null-space branch of ObeysInterModelReferenceLawsExpression that does not
                // reference it.
                if (sourceSpaceId != null)
                {
                    queryParams.Add(SpaceIdParameterName, sourceSpaceId);
                }
                var query = !crossSpace ? BuildQuery(sourceSpaceId) : BuildCrossSpaceQuery();
                dbContext.Database.ExecuteReader(query, queryParams, (reader) =>
                {
                    using (reader)
                    {
                        while (reader.Read())
                        {
                            // Reads only the first column, the [Id] selected by both query
                            // builders.
                            found.Add((string)reader[0]);
                        }
                    }
                });
            }

            // Errors follow the input order. An id listed twice and not found yields two errors.
            return idValues
                .Where(v => !found.Contains(v.Id))
                .Select(errorBaker)
                .ToArray();
        }

        public async Task<string[]> GetMissingIdErrorsAsync(
            SpaceId? sourceSpaceId,
            IReadOnlyCollection<NamedId> idValues,
            CancellationToken cancellationToken,
            Func<NamedId, string> errorBaker = null)
        {
            // Drops ids equal to the source space's own id. With a null space this comparison
            // drops null ids instead. This overload always uses the space-filtered query.
            var idsToFind = idValues.Where(x => x.Id != sourceSpaceId?.Value).ToArray();
            if (idsToFind.None())
            {
                return Array.Empty<string>();
            }

            if (errorBaker == null)
                errorBaker = DefaultErrorBaker;

            var found = new ReferenceCollection();
            var idBlocks = idsToFind.Select(v => v.Id)
                .BatchWithBlockSize(500);
            var dbContext = await dbContextProvider.GetAsync(cancellationToken);
            foreach (var idBlock in idBlocks)
            {
                CommandParameterValues queryParams = new CommandParameterValues
                {
                    { "ids", idBlock }
                };
                if (sourceSpaceId != null)
                {
                    queryParams.Add(SpaceIdParameterName, sourceSpaceId);
                }
                var query = BuildQuery(sourceSpaceId);
                var reader = await dbContext.Database.ExecuteReaderAsync(query, cancellationToken, queryParams);
                await using (reader)
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        found.Add((string)reader[0]);
                    }
                }
            }

            return idsToFind
                .Where(v => !found.Contains(v.Id))
                .Select(errorBaker)
                .ToArray();
        }

        /// <summary>
        /// WITH (NOLOCK) makes the lookup read without taking shared locks.
        /// </summary>
        static string BuildQuery(SpaceId? sourceSpaceId) =>
            "SELECT [Id] FROM [IdsInUse] WITH (NOLOCK) WHERE ([Id] IN @ids) AND (" + ObeysInterModelReferenceLawsExpression(sourceSpaceId) + ")";

        static string BuildCrossSpaceQuery() =>
            "SELECT [Id] FROM [IdsInUse] WITH (NOLOCK) WHERE [Id] IN @ids";

        static string ObeysInterModelReferenceLawsExpression(SpaceId? sourceSpaceId)
        {
            string baseExpression = $"[SpaceId] = @{SpaceIdParameterName}";
            if (sourceSpaceId is not null)
            {
                return baseExpression + " OR [SpaceId] is null";
            }

            return "[SpaceId] is null";
        }

        /// <summary>
        /// For example, Id "Projects-1" with PropertyName "ProjectId" gives "\"Projects-1\"
        /// provided for ProjectId", with the id wrapped in quotes.
        /// </summary>
        static readonly Func<NamedId, string> DefaultErrorBaker = namedId => $"\"{namedId.Id}\" provided for {namedId.PropertyName}";
        private const string SpaceIdParameterName = "space_id";
    }
}
