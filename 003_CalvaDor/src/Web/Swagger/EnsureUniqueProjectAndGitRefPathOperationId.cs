/*
 * Makes duplicated operation ids unique by appending a suffix to the operations whose path
 * contains a {projectId} or {gitRef} segment. All operations that have an id are collected once.
 * Each parameter name is then handled in turn, and the duplicate groups are recomputed each time,
 * so the gitRef pass sees ids already renamed by the projectId pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class EnsureUniqueProjectAndGitRefPathOperationId : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // OperationId must be unique per https://swagger.io/docs/specification/paths-and-operations/#method-parameters
            //
            // This works around an issue where we have different controllers that have the same method name
            //
            // Find all operations with duplicate operationsIds and update the ones that match the `projectIdPathPart`
            var allOperations = swaggerDoc.Paths.SelectMany(p => 
                (p.Value.Operations ?? new ()).Select(o => (o.Value, p.Key)))
                .Where(o => o.Value.OperationId != null)
                .ToArray();
            EnforceUniqueOperationId(allOperations, "projectId", "ByProject");
            EnforceUniqueOperationId(allOperations, "gitRef", "ByGitRef");
        }
        
        /// <summary>
        /// Groups operations by id and keeps only the ids shared by two or more operations, keyed
        /// by that id.
        /// </summary>
        static Dictionary<string, (OpenApiOperation Operation, string Path)[]> GetDuplicateOperations((OpenApiOperation Operation, string Path)[] allOperations)
        {
            var duplicateOperations = allOperations.Where(o => o.Operation.OperationId != null)
                .GroupBy(o => o.Operation.OperationId!)
                .Where(t => t.Count() > 1)
                .ToDictionary(t => t.Key, t => t.ToArray());

            return duplicateOperations;
        }

        static void EnforceUniqueOperationId((OpenApiOperation Operation, string Path)[] allOperations, string parameterName, string appendedOperationSuffix)
        {
            var duplicateOperations = GetDuplicateOperations(allOperations);
            // The path test is a literal, case-sensitive substring check for the braced parameter
            // name.
            var operationsWithProjectIdParameter = duplicateOperations.SelectMany(keyValuePair => keyValuePair.Value
                .Where(op => op.Path.Contains("{" + parameterName + "}"))
                .Select(op => op.Operation));

            // An operation is renamed only if some member of its duplicate group lacks a parameter
            // with exactly that name. For example, GetThing at /projects/{projectId}/things and at
            // /things gives GetThingByProject for the first and leaves the second unchanged; if
            // every member has the parameter, none is renamed.
            var operationsToFix = operationsWithProjectIdParameter
                .Where(openApiOperation =>
                {
                    if (openApiOperation.OperationId is null)
                    {
                        return false;
                    }

                    return duplicateOperations[openApiOperation.OperationId]
                        .Any(t => !(t.Operation.Parameters ?? []).Any(p => p.Name != null &&
                                                                           p.Name.Equals(parameterName)));
                });
            foreach (var operation in operationsToFix)
            {
                operation.OperationId += appendedOperationSuffix;
            }
        }
    }
}
