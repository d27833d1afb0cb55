/*
 * A single tag inside a tag set, stored as a document whose Id is the canonical id built from the
 * set's id and the tag's own id. The constructors derive Name from the canonical name. ChangeName
 * updates only Name and leaves CanonicalName as it is; TagSet.ChangeName rebuilds CanonicalName
 * from Name for every tag. The IsMatch overloads let callers look a tag up by id, by canonical
 * name, or by a value that may be either.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.TagSets
{
    public class Tag : IDocument, IDocument<string>, ICanBePersisted, INamed, IDeepCloneable<Tag>
    {
        [JsonConstructor]
        Tag()
        {
        }

        public Tag(TagCanonicalId canonicalId, TagCanonicalName canonicalName)
        {
            Id = canonicalId.Value;
            CanonicalName = canonicalName;
            Name = canonicalName.TagName.Value;
        }

        public Tag(TagSet tagSet, string bareTagId, string name)
        {
            // For a set with Id "A" and a bare id "b", the text converted is "A/b". Slashes in the
            // name are accepted only when the set allows them, which is only for system sets
            // scoped to Target.
            Id = $"{tagSet.Id}/{bareTagId}".ToTagCanonicalId().Value;
            CanonicalName = new TagCanonicalName(tagSet.Name.ToTagSetName(),
                name.ToTagName(tagSet.AllowsSlashInTagNames()));
            Name = CanonicalName.TagName.Value;
        }

        // This will actually be the canonical id.
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string? Description { get; set; }

        public string? Color { get; private set; }
        public int SortOrder { get; set; }

        public void ChangeName(string name)
        {
            Ensure.NameIsValid(name, nameof(Name));
            // This check uses the set's list of rejected characters, which includes '/', so a
            // rename here rejects a slash even where the constructor would allow one.
            if (name.Any(TagSet.InvalidCharsForCanonicalComponent.Contains))
            {
                throw new DomainException(
                    $"Tag names can only contain letters, numbers, periods, dashes, underscores or hashes.");
            }

            Name = name;
        }

        public void ChangeColor(string? color)
        {
            // Accepts "#" followed by exactly three or six hex digits, for example "#fff" or
            // "#1a2B3c". A null value passes the check and clears the colour.
            if (color is not null && !Regex.IsMatch(color, @"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$"))
                throw new DomainException(
                    $"Invalid tag color '{color}'. Tag color must be in the format of a valid hex-based color code.");

            Color = color?.Trim();
        }

        [JsonIgnore]
        public TagCanonicalId CanonicalId => Id.ToTagCanonicalId();

        //This should always be the canonical name
        //meaning we can safely use the TagName as part of a unique index for a Tagset
        public TagCanonicalName CanonicalName { get; set; }

        public bool IsMatch(TagCanonicalId id)
        {
            // The id comparison ignores case.
            if (id.Value.EqualsIgnoreCase(Id)) return true;
            return false;
        }

        public bool IsMatch(TagCanonicalName name)
        {
            // Unlike the other two overloads, this one relies on the == operator of the canonical
            // name type rather than a case-insensitive string compare.
            if (name == CanonicalName) return true;
            return false;
        }

        public bool IsMatch(TagCanonicalIdOrName idOrName)
        {
            // A match succeeds if the value equals either the id or the canonical name text,
            // ignoring case.
            if (idOrName.Value.EqualsIgnoreCase(Id)) return true;
            if (idOrName.Value.EqualsIgnoreCase(CanonicalName.Value)) return true;
            return false;
        }

        public Tag DeepClone()
        {
            // The initializer can set these members because their private setters are reachable
            // inside the class.
            return new Tag
            {
                Id = Id,
                Name = Name,
                Description = Description,
                Color = Color,
                SortOrder = SortOrder,
                CanonicalName = CanonicalName
            };
        }
    }
}
