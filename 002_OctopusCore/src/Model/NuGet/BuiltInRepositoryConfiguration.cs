/*
 * Keeps the built-in repository's settings in one nested JsonColumn object and exposes its
 * packages directory through a property that the database mapping skips.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.NuGet
{
    /// <summary>
    /// Singleton configuration document of the built-in package repository: where its packages lie.
    /// </summary>
    public class BuiltInRepositoryConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// The constructor always passes this id, so every instance carries the same document id.
        /// </summary>
        public static string SingletonId = "builtinrepositoryconfigurations-single";

        public BuiltInRepositoryConfiguration() : base(SingletonId)
        {
        }

        private JsonColumn Json { get; set; } = new();

        [NotMapped]
        public string? PackagesDirectory
        {
            get => Json.PackagesDirectory;
            set => Json.PackagesDirectory = value;
        }

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string? PackagesDirectory { get; set; }

            /// <summary>
            /// Copies the single field into a new object, so edits to a clone leave the original
            /// unchanged.
            /// </summary>
            public JsonColumn DeepClone() => new()
            {
                PackagesDirectory = PackagesDirectory
            };
        }
    }
}
