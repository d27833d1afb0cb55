/*
 * Makes OpenAPI operationIds distinct when several operations share an HTTP verb and an
 * operationId, by appending suffixes based on route placeholders. Apply flattens every path's
 * operations together with their verb and maps each operation object back to its path key, which
 * every later pass reads. Five passes then run in a fixed order: git-ref routes, project-scoped
 * routes, space-scoped routes, the fallback for routes with no space, and a numbered catch-all.
 * Each pass regroups by the ids as earlier passes left them, so an id that was already suffixed
 * stops colliding in later passes.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class RectifyOperationIdsFilter : IDocumentFilter
    {
        enum ApplySuffix
        {
            ToSelection,
            ToInverse
        }

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var allOperations = swaggerDoc.Paths.SelectMany(p => p.Value.Operations ?? new Dictionary<HttpMethod, OpenApiOperation>())
                .Select(x => new OperationWithHttpMethod(x.Key, x.Value))
                .ToArray();

            // Single throws unless each operation object sits under exactly one path; the map is
            // keyed by operation reference.
            var pathForOperation = allOperations.ToDictionary(op => op.Operation, op => swaggerDoc.Paths.Where(p => p.Value.Operations != null && p.Value.Operations.Any(o => o.Value == op.Operation)).Single().Key);

            // Example: GET "GetItems" on "/items" and "/{gitRef}/items" leaves the first unchanged
            // and turns the second into "GetItemsByGitRef"; an id containing "Git" in any case is
            // never suffixed here.
            ApplySuffixAsRequired(
                allOperations,
                pathForOperation,
                (baseOperationId, path) => path.Contains("{gitRef}", StringComparison.Ordinal) && !(baseOperationId != null && baseOperationId.Contains("Git", StringComparison.OrdinalIgnoreCase)),
                "ByGitRef",
                ApplySuffix.ToSelection
            );

            // ToInverse suffixes the routes lacking the placeholder: GET "GetItems" on
            // "/{projectId}/items" and "/items" renames only the second to
            // "GetItems_LegacyInferProject".
            ApplySuffixAsRequired(
                allOperations,
                pathForOperation,
                (_, path) => path.Contains("{projectId}", StringComparison.Ordinal),
                "_LegacyInferProject",
                ApplySuffix.ToInverse
            );

            // Running this before the _LegacyDefaultSpace pass matters: once the {spaceId} routes
            // are renamed, a group that held only those and unscoped routes no longer has a space
            // route, so its unscoped routes keep their id.
            ApplySpaceSuffixesAsRequired(allOperations, pathForOperation);

            ApplySuffixAsRequired(
                allOperations,
                pathForOperation,
                (_, path) => path.Contains("{spaceId}", StringComparison.Ordinal) || path.Contains("{spaceIdentifier}", StringComparison.Ordinal),
                "_LegacyDefaultSpace",
                ApplySuffix.ToInverse
            );

            LegacySuffixAnyRemainingDuplicateOperationIds(allOperations, pathForOperation);
        }

        /// <summary>
        /// Suffixes operations only in verb-and-id groups where at least one member satisfies the
        /// predicate, which receives the group's id as it was at grouping time.
        /// </summary>
        private static void ApplySuffixAsRequired(OperationWithHttpMethod[] allOperations, Dictionary<OpenApiOperation, string> pathForOperation, Func<string, string, bool> idAndRoutePredicate, string suffix, ApplySuffix applicationBehaviour)
        {
            var operationsGroupedByVerbAndOperationId = allOperations.GroupBy(op => op.HttpMethod)
                .SelectMany(m => m.GroupBy(o => o.Operation.OperationId));

            foreach (var group in operationsGroupedByVerbAndOperationId)
            {
                /* This group contains all operations with the same HTTP verb and operationId.
                   Some operations will match the path predicate and others won't. For those that do, we need to
                   rectify the operation id. */
                var baseOperationId = group.Key;
                if (group.Any(op => idAndRoutePredicate(baseOperationId, pathForOperation[op.Operation])))
                {
                    foreach (var operation in group)
                    {
                        var path = pathForOperation[operation.Operation];
                        var pathMatchesPredicate = idAndRoutePredicate(baseOperationId, path);

                        if (applicationBehaviour == ApplySuffix.ToInverse)
                            pathMatchesPredicate = !pathMatchesPredicate;
                        
                        // A null operationId becomes just the suffix, since string concatenation
                        // treats null as empty.
                        if (pathMatchesPredicate)
                            operation.Operation.OperationId += suffix;
                    }
                }
            }
        }

        /// <summary>
        /// In groups that contain any space route, only routes with {spaceId} and no
        /// {spaceIdentifier} get "BySpace"; the grouping is materialised before any id changes.
        /// </summary>
        private static void ApplySpaceSuffixesAsRequired(OperationWithHttpMethod[] allOperations, Dictionary<OpenApiOperation, string> pathForOperation)
        {
            var operationsGroupedByVerbAndOperationId = allOperations.GroupBy(op => op.HttpMethod)
                .SelectMany(m => m.GroupBy(o => o.Operation.OperationId))
                .ToArray();

            foreach (var group in operationsGroupedByVerbAndOperationId)
            {
                if (group.Any(op => pathForOperation[op.Operation].Contains("{spaceId}") || pathForOperation[op.Operation].Contains("{spaceIdentifier}")))
                {
                    foreach (var operation in group)
                    {
                        var path = pathForOperation[operation.Operation];

                        if (!path.Contains("{spaceIdentifier") && path.Contains("{spaceId}"))
                            operation.Operation.OperationId += "BySpace";
                    }
                }
            }
        }


        private void LegacySuffixAnyRemainingDuplicateOperationIds(OperationWithHttpMethod[] allOperations, Dictionary<OpenApiOperation, string> pathForOperation)
        {
            var operationsGroupedByVerb = allOperations.GroupBy(op => op.HttpMethod)
                .ToArray();

            foreach (var verbGroup in operationsGroupedByVerb)
            {
                var operationsWithDuplicateOperationIds = verbGroup.GroupBy(o => o.Operation.OperationId)
                    .Where(g => g.Count() > 1)
                    .SelectMany(g => g)
                    .Select(x => new
                    {
                        HttpMethod = x.HttpMethod,
                        OperationId = x.Operation.OperationId,
                        Operation = x,
                        RelativePath = pathForOperation[x.Operation]
                    })
                    .ToArray();


                var remainingDupe = operationsWithDuplicateOperationIds.GroupBy(x => x.OperationId)
                    .ToArray();


                foreach (var duplicateGroup in remainingDupe)
                {
                    // Order the operations by the length of the relative path. The longest path keeps the original operationId.
                    var toUpdate = duplicateGroup.OrderByDescending(x => x.RelativePath.Length).Skip(1).ToArray();
                    // Suffixes are numbered in descending path length: with three GET "GetItems"
                    // on paths of lengths 20, 12 and 6, the 12-character one becomes
                    // "GetItems_Legacy0" and the 6-character one "GetItems_Legacy1". Ties keep
                    // their existing order because OrderByDescending is stable.
                    for (int i = 0; i < toUpdate.Length; i++)
                    {
                        toUpdate[i].Operation.Operation.OperationId += $"_Legacy{i}";
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the verb, taken from the key of the path's operation dictionary, next to its
        /// operation.
        /// </summary>
        private record OperationWithHttpMethod(HttpMethod HttpMethod, OpenApiOperation Operation);
    }
}
