using System;
using System.Linq;
using Microsoft.OpenApi;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.Web.Api;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    public class SwaggerIgnoreDocumentFilter : IDocumentFilter
    {
        /// <summary>
        /// Schemas of types marked [SwaggerIgnore] are dropped from the document. This covers types
        /// declared in Octopus.Core or CalvaDor assemblies, plus any assembly without a full
        /// name.
        /// </summary>
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            var ignoreTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(IsServerOrCoreAssembly)
                .SelectMany(x => x.GetTypes())
                .Where(x => x.GetCustomAttributes(typeof(SwaggerIgnoreAttribute), true).Any())
                .ToList();

            foreach (var ignoreType in ignoreTypes)
            {
                if (context.SchemaRepository.TryLookupByType(ignoreType, out _))
                {
                    // Removal is by the short type name, so it depends on the schema id matching
                    // that name. Generic types, whose ids are built differently, stay in place.
                    swaggerDoc.Components?.Schemas?.Remove(ignoreType.Name);
                }
            }
        }

        private bool IsServerOrCoreAssembly(System.Reflection.Assembly assembly)
        {
            return assembly.FullName == null || assembly.FullName.Contains("Octopus.Core") || assembly.FullName.Contains("CalvaDor");
        }
    }
}
