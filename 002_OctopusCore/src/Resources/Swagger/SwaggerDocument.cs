/*
 * A Swagger 2.0 document, with info, host, paths, definitions, shared parameters and responses,
 * security and tags, that also serves as a resource. The Swagger version is fixed rather than
 * settable.
 */
using System.Collections.Generic;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using YamlDotNet.Serialization;

namespace Octopus.Core.Resources.Swagger
{
    public class SwaggerDocument : IResource
    {
        public string Swagger => "2.0";
        public Info Info { get; set; }
        public string Host { get; set; }
        public string BasePath { get; set; }
        public IList<string> Schemes { get; set; }
        public IList<string> Consumes { get; set; }
        public IList<string> Produces { get; set; }
        public IDictionary<string, PathItem> Paths { get; set; }
        public IDictionary<string, Schema> Definitions { get; set; }
        public IDictionary<string, IParameter> Parameters { get; set; }
        public IDictionary<string, Response> Responses { get; set; }
        public IDictionary<string, SecurityScheme> SecurityDefinitions { get; set; }

        public IList<IDictionary<string, IEnumerable<string>>> Security { get; set; }
        
        public IList<Tag> Tags { get; set; }
        
        public ExternalDocs ExternalDocs { get; set; }

        /// <summary>
        /// Id and Links exist for the resource interface and are kept out of both the JSON and the
        /// YAML output, so the written document holds only specification fields.
        /// </summary>
        [JsonIgnore]
        [YamlIgnore]
        public string Id { get; set; }

        [JsonIgnore]
        [YamlIgnore]
        public LinkCollection Links { get; set; }
    }
}
