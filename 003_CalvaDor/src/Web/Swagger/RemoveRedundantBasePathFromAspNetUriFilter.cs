using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// Strips the leading /api segment from every path so paths are relative to the API base.
    /// </summary>
    public class RemoveRedundantBasePathFromAspNetUriFilter : IDocumentFilter

    {
        public void Apply(OpenApiDocument openApiDocument, DocumentFilterContext context)
        {
            var pathsToAmend = openApiDocument.Paths.Select(p => p.Key)
                .Where(key => key.StartsWith("/api/"))
                .ToList();
            foreach (var path in pathsToAmend)
            {
                // Slicing from index 4 keeps the slash, so "/api/projects" becomes "/projects".
                var updatedPath = path[4..];
                // Add throws if the shortened path already exists, and it must run before Remove
                // while the old key is still readable.
                openApiDocument.Paths.Add(updatedPath, openApiDocument.Paths[path]);

                openApiDocument.Paths.Remove(path);
            }

            // Remove the /api endpoint from the swagger, as this doesn't relate to anything.
            // It's a stub to allow the /api/* routes to still respond.
            if (openApiDocument.Paths.TryGetValue("/api", out var apiPath))
            {
                openApiDocument.Paths.Remove("/api");
                // The bare /api stub is re-keyed as the root path.
                openApiDocument.Paths.Add("/", apiPath);
            }
        }
    }
}
