using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// Due to the ProducesAttribute( "application/json" ) being present on all controllers,
    /// swagger have to get a bit creative in order to determine the default type. 
    /// </summary>
    public class FixJsonContentTypesFilter : IOperationFilter
    {
        private const string TextJson = "text/json";
        private const string ApplicationAnyJson = "application/*+json";

        /// <summary>
        /// Leaves only the other JSON media types, such as "application/json", on request bodies
        /// and responses; removing a type that is absent does nothing.
        /// </summary>
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var requestBody = operation.RequestBody?.Content;
            if( requestBody != null )
            {
                requestBody.Remove( TextJson );
                requestBody.Remove( ApplicationAnyJson );
            }

            // Operations without responses still have their request body cleaned above.
            if( operation.Responses is null )
                return;

            foreach( var response in operation.Responses.Values )
            {
                response.Content?.Remove( TextJson ); 
                response.Content?.Remove( ApplicationAnyJson );
            }
        }
    }
}
