/*
 * Represents a named, typed and scoped group of tags within a space, persisted through EF Core
 * with the tags and description held together in one JSON column. Every change goes through a
 * Change method that validates its input. A set that is both system and scoped to Target refuses
 * renames other than case changes, and also refuses type changes, scope changes and deletion. Such
 * a set is also the only kind that allows '/' in tag names. Renaming rebuilds each tag's canonical
 * name, and every tag list change is checked for duplicate names.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Serialization;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.TagSets
{
    /// <summary>
    /// Names must be unique per space; the constraint pairs Name with SpaceId.
    /// </summary>
    [UniqueConstraint("TagSetNamePerSpace",
        "A tag set with this name already exists in this space. Please choose a different name.",
        nameof(Name), nameof(SpaceId))]
    public class TagSet : IDocument, IDocument<string>, ICanBePersisted, INamed, ICanChangeSpace, IMayHaveSpace,
        ICanBeFullTableCached, IHaveDataVersion
    {
        /// <summary>
        /// The EF configuration maps the protected Json property by this name, since a lambda
        /// cannot reach it from outside the class.
        /// </summary>
        public const string JsonPropertyName = "Json";
        /// <summary>
        /// '/' is rejected because it joins set and tag parts in canonical ids and names.
        /// </summary>
        internal static readonly HashSet<char> InvalidCharsForCanonicalComponent = ['/', '\\', ',', '&', '?', '"'];

        /// <summary>
        /// A new set, named, typed and scoped through the same checks as later changes.
        /// </summary>
        public TagSet(SpaceId spaceId, TagSetId tagSetId, string name, TagSetType type, TagSetScope[] scopes, int sortOrder)
        {
            Id = tagSetId.Value;
            SpaceId = spaceId;
            Json = new JsonData();
            Scopes = new ReferenceCollection<TagSetScope>();
            // Order matters here. Json and Scopes are set first because ChangeName iterates Tags
            // and ChangeType reads Scopes. Type is set before scopes, so a FreeText type combined
            // with a Target scope is caught by ChangeScope. IsSystem is still false at this point,
            // so none of the system guards can fire.
            ChangeName(name);
            ChangeType(type);
            ChangeScope(scopes);
            ChangeSortOrder(sortOrder);
        }

        /// <summary>
        /// For loading from the database, which fills in every member.
        /// </summary>
        private TagSet()
        {
            Id = null!;
            // Json is created here so that the Tags and Description accessors have an object to
            // read before EF fills in the column.
            Json = new JsonData();
        }

        public string Id { get; private set; }

        public string Name { get; private set; } = null!;

        public TagSetType Type { get; private set; } = null!;

        public ReferenceCollection<TagSetScope> Scopes { get; private set; } = null!;

        [NotMapped]
        public string? Description
        {
            // Description lives inside the JSON column, not in a column of its own, which is why
            // it is marked NotMapped.
            get => Json.Description;
            private set => Json.Description = value;
        }

        public int SortOrder { get; private set; }

        public SpaceId SpaceId { get; private set; }

        public bool IsSystem { get; private set; } = false;

        [NotMapped]
        public IReadOnlyList<Tag> Tags
        {
            get => Json.Tags;
            // The setter stores a new list, so later changes to the caller's collection do not
            // reach the set.
            private set => Json.Tags = value.ToList();
        }

        [ExcludeFromAuditDiff]
        public byte[] DataVersion { get; private set; } = null!;

        protected JsonData Json { get; }

        public class JsonData : IDeepCloneable<JsonData>
        {
            /// <summary>
            /// With Reuse, deserialization adds into the list already created here instead of
            /// replacing it.
            /// </summary>
            [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
            public List<Tag> Tags { get; set; } = new();

            public string? Description { get; set; }

            public JsonData DeepClone()
            {
                // Tags are cloned one by one, so the clone's list and tag objects are separate
                // from the original's.
                return new JsonData
                {
                    Description = Description,
                    Tags = Tags.Select(t => t.DeepClone()).ToList()
                };
            }
        }

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        
        [MemberNotNull(nameof(Name))]
        public void ChangeName(string name)
        {
            // Trim input because somewhere and somehow UI can send a name with space " TagSet 1" in it.
            // I tried to figure out where it is happening but didn't find a way without resorting to rewriting validation for each property in UI
            // Agreed to fix it on the fly in the server domain model
            var trimmedName = name.Trim();
            // The rename guard gets the trimmed name and compares it ignoring case, so on a system
            // Target set "Env" to "env" passes but "Env" to "Env2" throws.
            EnsureRenameIsAllowed(trimmedName);
            Ensure.NameIsValid(name, nameof(Name));
            if (name.Any(InvalidCharsForCanonicalComponent.Contains))
            {
                throw new DomainException(
                    $"TagSet names can only contain letters, numbers, periods, dashes, underscores or hashes.");
            }

            Name = trimmedName;

            // Existing tags keep their names; only the set part of each canonical name changes.
            // The slash allowance is re-read from the set for each tag.
            var canonicalTsName = Name.ToTagSetName();

            foreach (var tag in Tags)
            {
                tag.CanonicalName = new TagCanonicalName(canonicalTsName, tag.Name.ToTagName(AllowsSlashInTagNames()));
            }
        }

        public void ChangeDescription(string? description)
        {
            if (description is not null)
            {
                // The limit is 10240 characters; null skips the check and clears the description.
                Ensure.LengthIsNotGreaterThan(description, 10240, nameof(Description));
            }

            Description = description?.Trim();
        }

        public void ChangeType(TagSetType type)
        {
            EnsureTypeChangeIsAllowed(type);

            Ensure.IsOneOf(type, TagSetTypes.All, nameof(Type));
            // The same FreeText and Target conflict is also checked in ChangeScope, so it is
            // rejected whichever of the two is changed second.
            if (type == TagSetTypes.FreeText && Scopes.Contains(TagSetScopes.Target))
            {
                throw new DomainException("Tag sets scoped to Target cannot be FreeText type.");
            }

            Type = type;
        }

        public void ChangeScope(TagSetScope[] scopes)
        {
            EnsureScopeChangeIsAllowed(scopes);

            foreach (var scope in scopes)
            {
                Ensure.IsOneOf(scope, TagSetScopes.All, nameof(Scopes));
            }

            if (scopes.Contains(TagSetScopes.Target) && Type == TagSetTypes.FreeText)
            {
                throw new DomainException("Tag sets scoped to Target cannot be FreeText type.");
            }

            // The whole collection is replaced rather than merged with the previous scopes.
            Scopes = new ReferenceCollection<TagSetScope>(scopes);
        }

        public void ChangeSortOrder(int sortOrder)
        {
            SortOrder = sortOrder;
        }

        public void MarkAsSystem()
            => IsSystem = true;

        private bool IsSystemTargetTagSet()
            => IsSystem && Scopes.Contains(TagSetScopes.Target);

        public bool AllowsSlashInTagNames()
        {
            // System tag sets can have tags/environments with  / in the name
            return IsSystemTargetTagSet();
        }

        private void EnsureRenameIsAllowed(string newName)
        {
            // Name is null only while the public constructor runs its first ChangeName, so that
            // first call skips the comparison.
            if (Name != null && !Name.Equals(newName, StringComparison.OrdinalIgnoreCase) && IsSystemTargetTagSet())
                throw new DomainException("Cannot rename system Target Tag sets.");
        }

        private void EnsureScopeChangeIsAllowed(TagSetScope[] newScopes)
        {
            if (!IsSystemTargetTagSet()) return;

            // Scopes are compared as sets, so reordering or repeating the same scopes is accepted
            // on a system Target set.
            var existingScopes = Scopes.ToHashSet();
            var newScopesSet = newScopes.ToHashSet();

            if (!existingScopes.SetEquals(newScopesSet))
            {
                throw new DomainException("Cannot change scope of system Target Tag sets.");
            }
        }

        private void EnsureTypeChangeIsAllowed(TagSetType newType)
        {
            if (!IsSystemTargetTagSet()) return;

            if (Type != newType)
            {
                throw new DomainException("Cannot change type of system Target Tag sets.");
            }
        }

        public void EnsureDeletionIsAllowed()
        {
            if (IsSystemTargetTagSet())
            {
                throw new DomainException("Cannot delete system Target Tag sets.");
            }
        }

        public Tag AddTag(
            string bareTagId,
            string tagName,
            string? tagDescription = null,
            string? color = null,
            int sortOrder = 0)
        {
            // The raw strings are converted first, and the set decides whether the tag name may
            // contain '/'.
            return AddTag(bareTagId.ToTagId(), tagName.ToTagName(AllowsSlashInTagNames()), tagDescription, color,
                sortOrder);
        }

        public Tag AddTag(
            TagId tagId,
            TagName tagName,
            string? tagDescription = null,
            string? color = null,
            int sortOrder = 0)
        {
            // The canonical name uses the set's current Name, and the id is the set Id joined to
            // the tag id with '/'.
            var newTag = new Tag($"{Id}/{tagId.Value}".ToTagCanonicalId(),
                new TagCanonicalName(Name.ToTagSetName(), tagName))
            {
                Description = tagDescription,
                SortOrder = sortOrder,
            };
            // An invalid colour throws here, before the tag joins the list, so the set is left
            // unchanged.
            newTag.ChangeColor(color);
            // The new tag goes through ChangeTags like any other list change, so a name that is
            // already taken throws and the tag is not added.
            ChangeTags([.. Tags, newTag]);
            return newTag;
        }

        public void ChangeTags(IReadOnlyList<Tag> tags)
        {
            // Grouping uses the default string comparer, which is case-sensitive, so "Prod" and
            // "prod" are not treated as duplicates.
            var duplicateTags = tags.GroupBy(t => t.Name)
                .Where(g => g.Count() > 1)
                .ToArray();
            if (duplicateTags.Any())
            {
                // At most ten duplicate names are quoted; with twelve duplicate groups the message
                // lists ten names followed by "...".
                var formattedNames = "'" + string.Join("', '", duplicateTags.Select(g => g.Key).Take(10)) + "'" + (duplicateTags.Length > 10 ? "..." : "");
                throw new DomainException(
                    $"The tag names {formattedNames} are already in use by other tags in this tagset. Tag names must be unique.");
            }
            Tags = tags.ToList();
        }
    }

    /// <summary>
    /// Configures EF Core mapping for TagSet; the converter and comparer for the JSON column are
    /// supplied through the constructor.
    /// </summary>
    public class TagSetEntityTypeConfiguration : IEntityTypeConfiguration<TagSet>
    {
        public TagSetEntityTypeConfiguration(
            JsonValueConverter<TagSet.JsonData> jsonValueConverter,
            JsonValueComparer<TagSet.JsonData> jsonValueComparer
        )
        {
            this.jsonValueConverter = jsonValueConverter;
            this.jsonValueComparer = jsonValueComparer;
        }

        readonly JsonValueConverter<TagSet.JsonData> jsonValueConverter;
        readonly JsonValueComparer<TagSet.JsonData> jsonValueComparer;

        public void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<TagSet> builder)
        {
            // The comparer lets EF detect changes made inside the JSON object, not only a
            // replacement of the whole object.
            builder.Property(TagSet.JsonPropertyName).HasConversion(jsonValueConverter, jsonValueComparer);

            //re-map concurrency
            builder.Property(x => x.DataVersion).IsRowVersion().IsConcurrencyToken(false);
            builder.Property(x => x.Type).HasMaxLength(50).IsRequired();
            builder.Property(x => x.Scopes).HasMaxLength(200).IsRequired();
        }
    }
}
