/*
 * A singleton configuration document for dynamic worker pools that holds a leaser host, a leaser
 * API key and the pool templates. The public setters are private, so state changes only through
 * SetEnabled or SetDisabled. SetEnabled checks all its inputs before assigning any of them, so a
 * rejected call leaves the previous values in place. SetDisabled clears all three values.
 * IsEnabled is computed from the stored values, and JsonIgnore keeps it out of serialisation.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.DynamicWorkerPool
{
    public partial class DynamicWorkerPoolConfiguration : ConfigurationDocument
    {
        [GenerateIDeepCloneable]
        [GenerateIEquatable]
        public sealed partial class JsonData
        {
            public string? LeaserHost { get; set; }
            [Core.Model.ExcludeFromAuditDiff]
            public SensitiveString? LeaserApiKey { get; set; }
            /// <summary>
            /// The empty default means IsEnabled can call Any on a new document without hitting
            /// null.
            /// </summary>
            public DynamicWorkerPoolTemplate[] PoolTemplates { get; set; } = Array.Empty<DynamicWorkerPoolTemplate>();
        }

        JsonData Json { get; } = new();
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        public string? LeaserHost { get => Json.LeaserHost; private set => Json.LeaserHost = value; }
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        [Core.Model.ExcludeFromAuditDiff]
        public SensitiveString? LeaserApiKey { get => Json.LeaserApiKey; private set => Json.LeaserApiKey = value; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]        
        public DynamicWorkerPoolTemplate[] PoolTemplates { get => Json.PoolTemplates; private set => Json.PoolTemplates = value; }
        
        /// <summary>
        /// Uses the store's id constant, so the document and its store refer to the same record.
        /// </summary>
        public DynamicWorkerPoolConfiguration(): base(DynamicWorkerPoolConfigurationStore.SingletonId)
        {
        }

        /// <summary>
        /// Validation runs before any assignment. A missing host or key throws ArgumentException,
        /// and a bad template set throws DomainException.
        /// </summary>
        public void SetEnabled(string leaserHost, SensitiveString leaserApiKey, DynamicWorkerPoolTemplate[] poolTemplates)
        {
            ValidateLeaserApi(leaserHost, leaserApiKey);
            ValidatePoolTemplates(poolTemplates);
            LeaserHost = leaserHost;
            LeaserApiKey = leaserApiKey;
            PoolTemplates = poolTemplates;
        }

        /// <summary>
        /// Clearing the host, the key or the templates is each enough on its own to make IsEnabled
        /// false.
        /// </summary>
        public void SetDisabled()
        {
            LeaserHost = null;
            LeaserApiKey = null;
            PoolTemplates = Array.Empty<DynamicWorkerPoolTemplate>();
        }
        
        /// <summary>
        /// All three conditions must hold. For example, a host and a key with an empty template
        /// array still give false.
        /// </summary>
        [JsonIgnore]
        public bool IsEnabled => 
            !string.IsNullOrWhiteSpace(LeaserHost)
            && !string.IsNullOrWhiteSpace(LeaserApiKey?.Value)
            && PoolTemplates.Any();

        /// <summary>
        /// A whitespace-only host or key is rejected the same way as a missing one.
        /// </summary>
        static void ValidateLeaserApi(string leaserHost, SensitiveString? leaserApiKey)
        {
            if (string.IsNullOrWhiteSpace(leaserHost))
            {
                throw new ArgumentException("Leaser host must be provided if dynamic worker pools is enabled.");
            }

            if (string.IsNullOrWhiteSpace(leaserApiKey?.Value))
            {
                throw new ArgumentException("Leaser API key must be provided if dynamic worker pools is enabled.");
            }
        }

        /// <summary>
        /// Example: templates named "Linux" (default), "win" and "WIN" pass the single-default
        /// check. The names collapse to 2 distinct entries when compared case-insensitively, which
        /// is fewer than the 3 templates, so the method throws.
        /// </summary>
        static void ValidatePoolTemplates(DynamicWorkerPoolTemplate[] poolTemplates)
        {
            if (!poolTemplates.Any())
            {
                throw new DomainException("Pool templates must be provided if dynamic worker pools is enabled.");
            }
            // Zero defaults fail, and so do two or more defaults.
            if (poolTemplates.Count(t => t.IsDefault) != 1)
            {
                throw new DomainException("Exactly 1 PoolTemplate must be set as default");
            }
            if (poolTemplates.DistinctBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Count() != poolTemplates.Length)
            {
                throw new DomainException("PoolTemplate names must be unique");
            }
        }
    }
}
