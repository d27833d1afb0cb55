/*
 * Models a space as a domain aggregate: its id, name, slug, default and private flags, task-queue
 * flag, and a description and logo held in a nested JsonColumn that is stored as one column. The
 * change methods skip updates that alter nothing and validate their input. ChangeDefault refuses
 * to make a private space the default, and a private space's name is pinned to its Id. Slug
 * changes and task-queue starts and stops raise domain events. ContributeVariables exposes the id,
 * name and slug as special variables.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Model.Attachments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

#nullable enable

namespace Octopus.Core.Model.Spaces
{
    [Table("Space")]
    [UniqueConstraint("SpaceNameUnique", "A space with this name already exists. Please choose a different name.", [nameof(Name)])]
    [UniqueConstraint("SpaceSlugUnique", "A space with this slug already exists. Please choose a different slug.", [nameof(Slug)])]
    public class Space : Aggregate, IDocument, INamed, IHaveIconLogo, IContributeVariables, ICanBeFullTableCached
    {
        public const int NameMaxLength = 50;
        public const int SlugMaxLength = 50;
        public const string PrivateSpaceName = "Private";
        public const string JsonPropertyName = "Json";

        /// <summary>
        /// Backing field for Name, so the constructor can store the name without going through the
        /// private-space rule in the setter.
        /// </summary>
        string name = default!;

        /// <summary>
        /// DO NOT USE THIS CONSTRUCTOR
        /// </summary>
        protected Space(string id, string name, SpaceSlug slug, bool isDefault)
        {
            Id = id;
            IsDefault = isDefault;
            this.name = name;
            Slug = slug;
            TaskQueueStopped = false;
        }

        public Space(SpaceId id, string name, SpaceSlug slug, bool isDefault)
            : this(id.Value, name, slug, isDefault)
        {
            ArgumentNullException.ThrowIfNull(id, nameof(id));
            ValidateName(name);
            ValidateSlug(slug);
        }

        public string Id { get; private set; }

        public string Name
        {
            get { return name; }
            // For a private space the stored name is always the Id, whatever value is passed.
            private set { name = IsPrivate ? Id : value; }
        }

        public SpaceSlug Slug { get; private set; }

        [NotMapped]
        public string Description { get => Json.Description!; private set => Json.Description = value; }

        public bool TaskQueueStopped { get; private set; }

        public bool IsDefault { get; private set; }

        public bool IsPrivate { get; private set; }

        [NotMapped]
        public Icon? Icon { get => Json.Icon; private set => Json.Icon = value; }

        [NotMapped]
        public LogoAttachmentKey? LogoAttachmentKey { get => Json.LogoAttachmentKey; private set => Json.LogoAttachmentKey = value; }

        [NotMapped]
        public LogoAttachmentMimeType? LogoAttachmentMimeType { get => Json.LogoAttachmentMimeType; private set => Json.LogoAttachmentMimeType = value; }

        /// <summary>
        /// Protected, so the entity mapping has to reach it by JsonPropertyName rather than by a
        /// property lambda.
        /// </summary>
        protected JsonColumn Json { get; set; } = new JsonColumn();

        [JsonIgnore]
        [NotMapped]
        public IEnumerable<AttachmentReference> AttachmentReferences
        {
            get
            {
                // Yields a reference only when an uploaded logo key is set, so an icon logo or no
                // logo yields nothing.
                if (LogoAttachmentKey != null)
                {
                    yield return new AttachmentReference { Key = LogoAttachmentKey.Value };
                }
            }
        }

        public void ChangeName(string name)
        {
            // Private spaces keep their Id as their name, so a rename is ignored rather than
            // rejected.
            if (IsPrivate)
                return;

            if (Name == name)
                return;

            ValidateName(name);
            Name = name;
        }

        private static void ValidateName(string name)
        {
            // The rules run in this order: null, the reserved word all in any casing, invalid
            // path-segment characters, then more than 50 characters. Null is checked first because
            // the Equals call below would fail on it, and only null raises DomainException.
            if (name == null)
                throw new DomainException("name must not be empty.");

            if (name.Equals("all", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid name.");

            if (!PathSegmentValidator.IsValid(name))
                throw new ArgumentException("Name contains invalid characters.");

            if (name.Length > NameMaxLength)
                throw new ArgumentException($"Name is too long. Maximum length is {NameMaxLength} characters.");
        }

        public void ChangeSlug(SpaceSlug slug)
        {
            if (Slug == slug)
                return;

            ValidateSlug(slug);
            var initialSlug = Slug;
            Slug = slug;

            if (Slug != initialSlug)
            {
                // The event carries the previous slug so that handlers can see both the old and
                // the new value.
                DomainEvents.Raise(new SpaceSlugChangedDomainEvent(this, initialSlug));
            }
        }

        private static void ValidateSlug(SpaceSlug spaceSlug)
        {
            var slug = spaceSlug.Value;
            Ensure.LengthIsNotGreaterThan(slug, SlugMaxLength, nameof(Slug));
            Ensure.IsNotAll(slug, nameof(Slug));
            Ensure.SlugIsValid(slug);
        }

        public void ChangeDescription(string? description)
        {
            if (Description == description)
                return;

            // The limit passed here is 10 * 1024, which is 10,240 characters.
            Description = description.TrimAndVerifyLengthLessThan(10 * 1024);
        }

        public void ChangeDefault(bool isDefault)
        {
            if (IsDefault == isDefault)
                return;

            // Clearing the default flag is always allowed; only setting it on a private space
            // throws.
            if (IsPrivate && isDefault)
                throw new DomainException("Private spaces cannot be a default space.");

            IsDefault = isDefault;
        }

        /// <summary>
        /// Stop all task processing for a space. Tasks can be queued, but won't be processed.
        /// </summary>
        /// <exception cref="DomainException">Task queue is already stopped. Tasks can be queued, but won't be processed.</exception>
        public void StopTaskQueue()
        {
            // Stopping an already stopped queue throws, whereas StartTaskQueue silently ignores a
            // call on a running queue.
            if (TaskQueueStopped) throw new DomainException("Task queue for this space is already stopped.");

            TaskQueueStopped = true;

            DomainEvents.Raise(new SpaceTaskQueueStoppedDomainEvent(this));
        }

        /// <summary>
        /// Start task processing for a space. Tasks might not start immediately due to Maximum Concurrent Tasks being reached.
        /// </summary>
        public void StartTaskQueue()
        {
            if (!TaskQueueStopped) return;

            TaskQueueStopped = false;

            DomainEvents.Raise(new SpaceTaskQueueStartedDomainEvent(this));
        }

        public void RemoveLogo()
        {
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            Icon = null;
        }

        public void ChangeLogo(LogoAttachmentKey key, LogoAttachmentMimeType mimeType)
        {
            if (LogoAttachmentKey == key && LogoAttachmentMimeType == mimeType) return;
            // An uploaded logo and an icon logo are mutually exclusive, so setting the attachment
            // clears the icon.
            LogoAttachmentKey = key;
            LogoAttachmentMimeType = mimeType;
            Icon = null;
        }

        public void ChangeIconLogo(string iconId, string color)
        {
            if (Icon?.Id == iconId && Icon?.Color == color) return;
            // Clears the uploaded logo so that only the icon remains.
            LogoAttachmentKey = null;
            LogoAttachmentMimeType = null;
            Icon = new Icon(iconId, color);
        }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Space.Id, Id, false);
            variables.Add(SpecialVariables.Space.Name, Name, false);
            variables.Add(SpecialVariables.Space.Slug, Slug.Value, false);
        }

        [Octopus.Data.Model.Cloning.GenerateIDeepCloneable]
        [Octopus.Data.Model.Equatable.GenerateIEquatable]
        public partial class JsonColumn
        {
            public string? Description { get; set; }

            /// <summary>
            /// Ignore leaves null values out of the serialized JSON; Description has no such
            /// attribute and is written even when null.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public Icon? Icon { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public LogoAttachmentKey? LogoAttachmentKey { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public LogoAttachmentMimeType? LogoAttachmentMimeType { get; set; }
        }
    }
}
