/*
 * Lets controllers and actions attach a response description, and optionally content types, to a
 * status code, and copies these into the generated operations. OpenApiResponseFilter gathers the
 * attributes from the controller class and then from the action. For each attribute with a
 * description, it rewrites the matching existing response. When content types are listed, the
 * response content is replaced by one string schema per content type, and the file variant
 * supplies the schema format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace CalvaDor.Web.Swagger
{
    /// <summary>
    /// Exposes additional properties of the endpoint/status code being described, namely a <see cref="Microsoft.OpenApi.OpenApiResponse.Description">description</see>.
    /// </summary>
    /// <remarks>
    /// This is used in conjunction with the <see cref="OpenApiResponseFilter">operation filter</see> that checks
    /// for it before generating swagger documentation for a given endpoint.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class OpenApiResponseAttribute : ProducesResponseTypeAttribute
    {
        /// <summary>
        /// Empty unless set through the four-argument constructor; an empty array leaves the
        /// response content untouched.
        /// </summary>
        public string[] ContentTypes { get; } = Array.Empty<string>();

        public OpenApiResponseAttribute(int statusCode)
            : base(statusCode) { }

        /// <summary>
        /// Description is inherited from ProducesResponseTypeAttribute, and the filter ignores
        /// attributes whose description stays null.
        /// </summary>
        public OpenApiResponseAttribute(int statusCode, string description)
            : this(statusCode) => Description = description;

        public OpenApiResponseAttribute(Type type, int statusCode)
            : base(type, statusCode) { }

        public OpenApiResponseAttribute(Type type, int statusCode, string description, params string[] contentTypes)
            : this(type, statusCode) 
        {
            Description = description;
            ContentTypes = contentTypes;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    class OpenApiResponseFileAttribute : OpenApiResponseAttribute
    {
        /// <summary>
        /// The format defaults to binary, and the filter writes it into the string schema of each
        /// listed content type.
        /// </summary>
        public OpenApiResponseFileAttribute(Type type,
                                            int statusCode,
                                            string description,
                                            string format = "binary",
                                            params string[] contentTypes)
            : base(type, statusCode, description, contentTypes)
        {
            SchemaFormat = format;
        }

        public string SchemaFormat { get; }
        public string SchemaType { get => "file"; }
    }

    class OpenApiResponseFilter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Class attributes come before method attributes, so when both describe the same
            // status code, the method's description is applied last and wins. The result is null
            // only when the method has no declaring type.
            var attributes = context.MethodInfo.DeclaringType?.GetCustomAttributes(inherit: true)
                                    .Union(context.MethodInfo.GetCustomAttributes(true))
                                    .OfType<OpenApiResponseAttribute>();

            if (attributes is null)
            {
                return;
            }

            foreach (var attr in attributes.Where(x => x.Description is not null))
            {
                // A status code with no response already generated is skipped, so this filter
                // never adds responses.
                if (operation.Responses?.TryGetValue(attr.StatusCode.ToString(), out var _response) == true &&
                    _response is OpenApiResponse response)
                {
                    response.Description = attr.Description;

                    if (attr.ContentTypes.Any())
                    {
                        ContributeContentTypes(response, attr);
                    }
                }
            }
        }
        private static void ContributeContentTypes(OpenApiResponse response, OpenApiResponseAttribute attr)
        {
            response.Content ??= new Dictionary<string, OpenApiMediaType>();
            // Existing media types are cleared so that only the listed content types remain.
            response.Content.Clear();

            // One schema instance is shared by all listed media types. Responses that are not file
            // responses get a plain string schema with no format.
            var schema = attr is OpenApiResponseFileAttribute ofattr
                ? new OpenApiSchema
                {
                    Type = JsonSchemaType.String,
                    Format = ofattr.SchemaFormat
                }
                : new OpenApiSchema { Type = JsonSchemaType.String, Format = null};

            foreach (var contentType in attr.ContentTypes)
            {
                var mediaType = new OpenApiMediaType
                {
                    Schema = schema,
                };

                response.Content.Add(contentType, mediaType);
            }
        }
    }
}
