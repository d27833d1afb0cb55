/*
 * Parses and builds two-part names of the form set/tag. FromFormattedName splits the string on the
 * separator and caches each parsed result in a static concurrent dictionary keyed by the full
 * string, so repeated parses of the same text return the same instance. FromParts always builds a
 * new instance and does not touch the cache.
 */
using System;
using System.Collections.Concurrent;

namespace Octopus.Core.Model.TagSets
{
    public class CanonicalTagName
    {
        public const char Separator = '/';
        /// <summary>
        /// Only valid strings are added, because a failed parse throws inside the factory; the
        /// cache is never cleared, so it grows by one entry per distinct valid name.
        /// </summary>
        static readonly ConcurrentDictionary<string, CanonicalTagName> Mementos = new ConcurrentDictionary<string, CanonicalTagName>();

        private CanonicalTagName(string tagSetName, string tagName)
        {
            TagSetName = tagSetName;
            TagName = tagName;
        }

        public string TagSetName { get; private set; } //this is a TagSet.Canonical Name
        public string TagName { get; private set; }
        public string FormattedName => $"{TagSetName}{Separator}{TagName}";

        public static CanonicalTagName FromFormattedName(string formattedName)
        {
            return Mementos.GetOrAdd(formattedName, name =>
            {
                var split = formattedName.Split(Separator);
                // For example, "a/b/c" splits into three parts and "/b" has an empty first part,
                // so both throw.
                if (split.Length != 2 || string.IsNullOrEmpty(split[0]) || string.IsNullOrEmpty(split[1]))
                    throw new ArgumentException($"Canonical Tag Name expected in the format of `TagSetName{Separator}TagName`");

                return new CanonicalTagName(split[0], split[1]);
            });
        }

        public static CanonicalTagName FromParts(TagSet tagSet, Tag tag)
        {
            return FromParts(tagSet.Name, tag.Name);
        }

        public static CanonicalTagName FromParts(string tagSetName, string tagName)
        {
            return new CanonicalTagName(tagSetName, tagName);
        }
    }
}
