/*
 * Reorders an OpenAPI document in place so its output comes out in a predictable order. Paths are
 * sorted first, then each operation's responses are sorted by status code. Both steps build new
 * OpenApiPaths or OpenApiResponses collections from the sorted sequences and assign them back.
 */
using Microsoft.OpenApi;
using Octopus.CoreUtilities.Extensions;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class RememberToOrderYourSwagFilter : IDocumentFilter
    {
        // This sorting makes sure we get docs numerically sorted and we don't end up with lexicographical sorting of the status codes.
        public void Apply(OpenApiDocument openApiDocument, DocumentFilterContext context)
        {
            SortPaths(openApiDocument);
            SortResponsesByStatusCode(openApiDocument);
        }

        static void SortResponsesByStatusCode(OpenApiDocument openApiDocument)
        {
            foreach (var pathKvp in openApiDocument.Paths)
            {
                foreach (var opKvp in pathKvp.Value.Operations ?? new Dictionary<HttpMethod, OpenApiOperation>())
                {
                    var sortedResponses = new OpenApiResponses();

                    // Status code keys are parsed as integers and ordered ascending, so "500",
                    // "200" and "404" come out as 200, 404, 500.
                    sortedResponses.AddRange(opKvp.Value.Responses?.OrderBy(x => int.Parse(x.Key)));

                    opKvp.Value.Responses = sortedResponses;
                }
            }
        }

        static void SortPaths(OpenApiDocument openApiDocument)
        {

            // Paths are ordered by their first tag. Within a tag, paths without
            // "{spaceIdentifier}/" come first, because false sorts before true, and the same rule
            // then applies to "{spaceId}/". Remaining ties are broken by the path text, ignoring
            // case.
            var paths = openApiDocument.Paths
                .OrderBy(p => p.Value.GetAllTags()
                    .First())
                .ThenBy(p => p.Key.Contains("{spaceIdentifier}/", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Key.Contains("{spaceId}/", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(p => p.Key, p => p.Value);

            var newPaths = new OpenApiPaths();
            
            newPaths.AddRange(paths);

            openApiDocument.Paths = newPaths;
        }
    }
}
