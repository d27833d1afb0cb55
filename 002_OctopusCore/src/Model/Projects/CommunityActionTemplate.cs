/*
 * Defines the stored community action template. Id, Name and ExternalId are plain members, while
 * the other descriptive fields live in a nested JsonColumn object that the public properties read
 * and write through. The persistence configuration maps that nested object as one converted
 * column, so the [NotMapped] wrappers keep those fields off the entity's own columns. Name and
 * ExternalId each carry a unique constraint with its own error message. ChangeLogo and RemoveLogo
 * set the logo key and MIME type together, and the logo key is the only attachment reference the
 * template can report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Attachments;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects
{
    [UniqueConstraint("CommunityActionTemplateName", "A community action template with this name already exists. Please choose a different name.", new[] { nameof(Name) })]
    [UniqueConstraint("CommunityActionTemplateExternalId", "A community action template with this external id already exists. Please choose a different external id.", new[] { nameof(ExternalId) })]
    public partial class CommunityActionTemplate : IDocument, IHaveLogo, IHaveAttachments, IMayBeFromAStepPackage
    {
        [GenerateIDeepCloneable]
        internal partial class JsonColumn : IDeepCloneable<JsonColumn>
        {
            /// <summary>
            /// Holds every field that is serialized into the single Json column; the collection
            /// members start empty, so a new template never has null collections.
            /// </summary>
            public string Description { get; set; }
            public int Version { get; set; }
            public string ActionType { get; set; }
            public string Author { get; set; }
            public string Website { get; set; }
            public string HistoryUrl { get; set; }
            public string Category { get; set; }
            public PropertiesDictionary Properties { get; set; } = new PropertiesDictionary();
            public List<ActionTemplateParameter> Parameters { get; set; } = new List<ActionTemplateParameter>();
            public PackageReferenceCollection Packages { get; set; } = new PackageReferenceCollection();
            public string StepPackageVersion { get; set; }
            public StepPackageInputs Inputs { get; set; }
            public LogoAttachmentKey LogoAttachmentKey { get; set; }
            public LogoAttachmentMimeType LogoAttachmentMimeType { get; set; }

            public JsonColumn()
            {
            }

            /// <summary>
            /// The strings and the logo key and MIME type are copied as references, while
            /// Properties, Parameters, Packages and Inputs are cloned. A null collection stays null
            /// rather than becoming empty.
            /// </summary>
            protected JsonColumn(JsonColumn source)
            {
                Description = source.Description;
                Version = source.Version;
                ActionType = source.ActionType;
                Author = source.Author;
                Website = source.Website;
                HistoryUrl = source.HistoryUrl;
                Category = source.Category;
                Properties = source.Properties?.DeepClone();
                Parameters = source.Parameters?.Select(x => x.DeepClone()).ToList();
                Packages = source.Packages?.DeepClone();
                StepPackageVersion = source.StepPackageVersion;
                Inputs = source.Inputs?.DeepClone();
                LogoAttachmentKey = source.LogoAttachmentKey;
                LogoAttachmentMimeType = source.LogoAttachmentMimeType;
            }
            public virtual JsonColumn DeepClone()
            {
                return new JsonColumn(this);
            }
        }
        // Private and not a plain auto-mapped column; the entity type configuration finds it by
        // the name "Json" and attaches the JSON converter to it.
        JsonColumn Json { get; set; } = new JsonColumn();

        // Used by Newtonsoft when deserializing; it resets Json so the property setters that
        // follow write into a fresh column object.
        [JsonConstructor]
        protected CommunityActionTemplate(string id)
        {
            this.Id = id;
            this.Json = new JsonColumn();
        }

        // Callers outside serialization must pass the typed id, which is unwrapped to its string
        // value.
        public CommunityActionTemplate(CommunityActionTemplateId id)
            : this(id.Value)
        {
        }

        public string Id { get; private set; }

        public string Name { get; set; }

        public Guid ExternalId { get; set; }

        // [NotMapped] on this and the following wrappers keeps EF from creating columns for them,
        // since the data already travels inside Json.
        [NotMapped]
        public string Description
        {
            get => Json.Description;
            set => Json.Description = value;
        }

        [NotMapped]
        public int Version
        {
            get => Json.Version;
            set => Json.Version = value;
        }

        [NotMapped]
        public string ActionType
        {
            get => Json.ActionType;
            set => Json.ActionType = value;
        }

        [NotMapped]
        public string Author
        {
            get => Json.Author;
            set => Json.Author = value;
        }

        [NotMapped]
        public string Website
        {
            get => Json.Website;
            set => Json.Website = value;
        }

        [NotMapped]
        public string HistoryUrl
        {
            get => Json.HistoryUrl;
            set => Json.HistoryUrl = value;
        }

        [NotMapped]
        public string Category
        {
            get => Json.Category;
            set => Json.Category = value;
        }

        // Replace makes Newtonsoft assign a newly deserialized dictionary instead of filling the
        // empty one created by JsonColumn, so incoming entries are not merged with existing ones.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        [NotMapped]
        public PropertiesDictionary Properties
        {
            get => Json.Properties;
            set => Json.Properties = value;
        }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        [NotMapped]
        public List<ActionTemplateParameter> Parameters
        {
            get => Json.Parameters;
            set => Json.Parameters = value;
        }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        [NotMapped]
        public PackageReferenceCollection Packages
        {
            get => Json.Packages;
            set => Json.Packages = value;
        }

        // A step package is identified by the action type, so the two values cannot differ; it is
        // ignored in JSON to avoid storing it twice.
        [JsonIgnore]
        public string StepPackageId => ActionType;

        // Ignore omits the value from serialized output when it is null, so templates that are not
        // step packages carry no step package fields.
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [NotMapped]
        public string StepPackageVersion
        {
            get => Json.StepPackageVersion;
            set => Json.StepPackageVersion = value;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [NotMapped]
        public StepPackageInputs Inputs
        {
            get => Json.Inputs;
            set => Json.Inputs = value;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [NotMapped]
        public LogoAttachmentKey LogoAttachmentKey
        {
            get => Json.LogoAttachmentKey;
            set => Json.LogoAttachmentKey = value;
        }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        [NotMapped]
        public LogoAttachmentMimeType LogoAttachmentMimeType
        {
            get => Json.LogoAttachmentMimeType;
            set => Json.LogoAttachmentMimeType = value;
        }

        [JsonIgnore]
        [NotMapped]
        public IEnumerable<AttachmentReference> AttachmentReferences
        {
            get
            {
                // Yields nothing when there is no logo, otherwise exactly one reference built from
                // the key's value.
                if (LogoAttachmentKey != null) yield return new AttachmentReference { Key = LogoAttachmentKey.Value };
            }
        }

        // Clears the key and MIME type together so neither is left describing a logo that no
        // longer exists.
        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
        }

        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
        }
    }
}
