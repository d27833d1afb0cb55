/*
 * Holds one Artifactory search result and builds its file paths from repository, path and name.
 * CreateMany turns each entry of an AQL response's "results" array into an instance through
 * Create.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Octopus.Core.Packages.ArtifactoryGeneric
{
    public class ArtifactoryArtifact
    {
        readonly Uri uri;

        public ArtifactoryArtifact(Uri uri, string path, string name, string repository, DateTime? modified)
        {
            this.uri = uri;
            Path = path;
            Name = name;
            Repository = repository;
            LastModified = modified;
        }

        /// <summary>
        /// Reads "path", "name", "repo" and "modified" from one result entry; a query that does not
        /// include "modified" yields a null LastModified.
        /// </summary>
        public static ArtifactoryArtifact Create(Uri uri, JToken source)
        {
            return new ArtifactoryArtifact(
                uri,
                source.Value<string>("path"),
                source.Value<string>("name"),
                source.Value<string>("repo"),
                source.Value<DateTime?>("modified")
            );
        }

        public static ArtifactoryArtifact[] CreateMany(Uri uri, JObject json)
        {
            return json["results"].ToArray().Select(t => Create(uri, t)).ToArray();
        }

        public string Path { get; set; }
        public string Name { get; set; }
        public string Repository { get; set; }
        public DateTimeOffset? LastModified;
        public string FullPath => Path + "/" + Name;
        /// <summary>
        /// For repository "libs", path "com/acme" and name "tool-1.0.zip" this gives
        /// "artifactory/libs/com/acme/tool-1.0.zip".
        /// </summary>
        public string DownloadPath => "artifactory/" + Repository + "/" + FullPath;
    }
}
