/*
 * Singleton configuration document with three retention counts for server tasks, kept in a nested
 * JsonData object that each public property reads and writes through without validation.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Configuration;

public partial class ServerTaskRetentionConfiguration : ConfigurationDocument
{
    public const string SingletonId = "servertaskretention";

    public ServerTaskRetentionConfiguration() : base(SingletonId)
    {
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData
    {
        /// <summary>
        /// A newly created document starts with 20 to keep, 30 days to keep and a maximum of 20000.
        /// </summary>
        public int NumberToKeep { get; set; } = 20;
        public int NumberOfDaysToKeep { get; set; } = 30;
        public int MaxNumberToKeep { get; set; } = 20000;
    }

    /// <summary>
    /// Never replaced, so all three setters mutate the same object.
    /// </summary>
    JsonData Json { get; } = new();

    [NotMapped]
    public int NumberToKeep
    {
        get => Json.NumberToKeep;
        set => Json.NumberToKeep = value;
    }

    [NotMapped]
    public int MaxNumberToKeep
    {
        get => Json.MaxNumberToKeep;
        set => Json.MaxNumberToKeep = value;
    }

    [NotMapped]
    public int NumberOfDaysToKeep
    {
        get => Json.NumberOfDaysToKeep;
        set => Json.NumberOfDaysToKeep = value;
    }
}
