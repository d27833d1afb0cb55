/*
 * Makes every operation id in the finished document distinct. Operations are visited path by path,
 * and the first operation with a given id keeps it. Any later operation with the same id gets
 * "Using" plus its HTTP method inserted before the first underscore, or appended when there is no
 * underscore. Operations without an id are skipped and never recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// Should be the last filter executed because it uses the OperationId ... which other filters might change.
    /// </summary>
    public class FixDuplicateOperationIdsFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var operationIds = new HashSet<string>();

            foreach (var (operationType, operation) in swaggerDoc.Paths.SelectMany(p => p.Value.Operations ?? new Dictionary<HttpMethod, OpenApiOperation>()))
            {
                if (operation.OperationId is null)
                    continue;

                if (operationIds.Contains(operation.OperationId))
                {
                    // Example: a second "getWidget_v1" found under POST becomes
                    // "getWidgetUsingPost_v1", and a duplicate "getWidget" becomes
                    // "getWidgetUsingPost".
                    var insertionPoint = operation.OperationId.IndexOf("_", StringComparison.InvariantCulture);
                    if (insertionPoint < 0)
                        insertionPoint = operation.OperationId.Length;

                    operation.OperationId = operation.OperationId.Insert(insertionPoint, "Using" + DisplayOperationType(operationType));
                }

                operationIds.Add(operation.OperationId);
            }
        }

        /// <summary>
        /// Methods not listed here, such as PATCH, are inserted exactly as the method string gives
        /// them.
        /// </summary>
        static string DisplayOperationType(HttpMethod httpMethod) => httpMethod.Method switch
        {
            "PUT" => "Put",
            "GET" => "Get",
            "POST" => "Post",
            "DELETE" => "Delete",
            "HEAD" => "Head",
            "OPTIONS" => "Options",
            _ => httpMethod.Method
        };
    }
}
