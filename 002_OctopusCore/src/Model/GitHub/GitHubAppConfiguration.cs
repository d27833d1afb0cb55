/*
 * Stores the server-wide GitHub App settings as a singleton configuration document. Its fields
 * live in a JSON payload, which the entity configuration maps through the supplied value converter
 * and comparer. The public InstanceRegistrationId property reads and writes that JSON object, so
 * setting it changes what gets serialised on save.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.GitHub
{
    public partial class GitHubAppConfiguration : ConfigurationDocument
    {
        /// <summary>
        /// Fixed document ID passed to the base constructor, so every instance addresses the same
        /// stored record.
        /// </summary>
        public const string SingletonId = "github-app-instance-registration";

        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            public GitHubAppRegistrationId? InstanceRegistrationId { get; set; }
        }

        JsonData Json { get; } = new JsonData();

        public GitHubAppConfiguration() : base(SingletonId)
        {
        }

        /// <summary>
        /// Left out of column mapping because its value is kept inside Json rather than in a column
        /// of its own.
        /// </summary>
        [NotMapped]
        public GitHubAppRegistrationId? InstanceRegistrationId
        {
            get => Json.InstanceRegistrationId;
            set => Json.InstanceRegistrationId = value;
        }
    }
}

namespace Octopus.Core.Model.GitHub
{
    internal class GitHubAppConfigurationEntityTypeConfiguration
        : ConfigurationEntityTypeConfiguration<GitHubAppConfiguration, GitHubAppConfiguration.JsonData>
    {
        public GitHubAppConfigurationEntityTypeConfiguration(JsonValueConverter<GitHubAppConfiguration.JsonData> converter, JsonValueComparer<GitHubAppConfiguration.JsonData> comparer)
            : base(converter, comparer)
        {
        }
    }
}
