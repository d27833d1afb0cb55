using System;
using System.Collections.Generic;
using Nancy;

namespace CalvaDor.Web.Swagger
{
    // Describes the properties you want to use on your metadata.
    // This is used to generate your swagger.json/yaml
    public class OpenApiMetadata
    {
        /// <summary>
        /// Routes are excluded unless the provider explicitly opts them in.
        /// </summary>
        public bool Ignore { get; set; } = true;
        public bool NeedsAuthorization { get; set; }
        public List<Parameter> Parameters { get; } = new List<Parameter>();
        public List<Response> Responses { get; } = new List<Response>();
        public string Tag { get; set; }
        private string summary = null!;
        
        /// <summary>
        /// Swagger UI Shows the first line. If blank, it shows the response from an empty call. (GET /foo/bar)
        /// </summary>
        public string Summary
        {
            get => summary;
            set
            {
                summary = value;
                // Records that a summary was assigned even when the assigned value is null or
                // empty, so callers can tell an explicit summary from the default.
                IsSummarySet = true;
            }
        }

        public bool IsSummarySet { get; private set; }

        /// <summary>
        /// Swagger UI shows the entire block of text in this field when clicking '... View More'
        /// </summary>
        public string Description { get; set; }

        // An internal field for finding individual endpoints
        public string Descriptor { get; set; }
        public Type? BodyType { get; set; }

        public void AddResponse(HttpStatusCode id, string description, Type? type = null, string[]? contentTypes = null)
        {
            Responses.Add(new Response
            {
                Id = ((int) id).ToString(),
                Description = description,
                Type = type,
                ContentTypes = contentTypes
            });
        }

        public void AddPathParameter(string name, string description, Type type)
        {
            var opParam = new Parameter
            {
                Name = name,
                Description = description,
                In = "path",
                Required = true,
                Type = type
            };
            // No check for duplicate names; callers that add the same parameter twice produce two
            // entries.
            Parameters.Add(opParam);
        }

        public void AddQueryParameter(string name, string description, Type type, bool required)
        {
            var opParam = new Parameter
            {
                Name = name,
                Description = description,
                In = "query",
                Required = required,
                Type = type
            };
            Parameters.Add(opParam);
        }

        public class Parameter
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string In { get; set; }
            public bool Required { get; set; }
            public Type Type { get; set; }
        }

        public class Response
        {
            public string Id { get; set; }
            public string Description { get; set; }
            public Type? Type { get; set; }
            public string[]? ContentTypes { get; set; }
        }
    }
}
