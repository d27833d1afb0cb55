// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Octopus.TinyTypes;

namespace Octopus.Variables
{
    /// <summary>
    /// Makes tag testers that know every tag, so that tag rules and carried tags match whether
    /// written by canonical id or by canonical name. Subclasses say where all the tags come from.
    /// </summary>
    public abstract class BaseTagTesterFactory
    {
        protected abstract AllTags AllTags();

        protected abstract Task<AllTags> AllTagsAsync(CancellationToken cancellationToken);

        /// <summary>A tester for these carried tags.</summary>
        public TagTester For(IEnumerable<string> tags) => new(AllTags(), tags);

        public TagTester For(IEnumerable<TinyType<string>> tags) => For(tags.Select(t => t.Value));

        /// <summary>A tester for these carried tags, loading all the tags without blocking.</summary>
        public async Task<TagTester> ForAsync(IEnumerable<string> tags, CancellationToken cancellationToken)
            => new(await AllTagsAsync(cancellationToken), tags);
    }
}
