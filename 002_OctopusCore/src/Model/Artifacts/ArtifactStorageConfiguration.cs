/*
 * Stored settings for the directory that holds artifacts, kept as one record under SingletonId.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Artifacts
{
    public class ArtifactStorageConfiguration : Octopus.Data.Model.Configuration.IConfigurationDocument
    {
        public static string SingletonId = "artifactstorage-single";
        
        public string Id { get; set; }
        public string ArtifactsDirectory { get; set; }
    }
}
