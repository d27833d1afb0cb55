// Stand-in for the Nevermore library (outside code that no registry here serves): written from this program's calls.
using System.Collections;

namespace Nevermore.Contracts
{
    /// <summary>A stored document: it has an id.</summary>
    public interface IId
    {
        string Id { get; }
    }

    /// <summary>A document kept in its own table.</summary>
    public interface IDocument : IId
    {
    }

    public interface INamed
    {
        string Name { get; }
    }

    /// <summary>
    /// A set of ids (case-insensitive). A column of this type is stored pipe-delimited ("|a|b|"),
    /// so a query can find one id with LIKE '%|id|%'.
    /// </summary>
    public class ReferenceCollection : HashSet<string>
    {
        public ReferenceCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ReferenceCollection(string singleValue) : this(new[] { singleValue })
        {
        }

        public ReferenceCollection(IEnumerable<string> values) : base(StringComparer.OrdinalIgnoreCase)
        {
            if (values == null) return;
            foreach (var value in values)
                if (value != null) Add(value);
        }

        public static ReferenceCollection One(string item) => new ReferenceCollection(item);

        public void ReplaceAll(IEnumerable<string> newItems)
        {
            var items = newItems?.ToList() ?? new List<string>();
            Clear();
            foreach (var item in items)
                if (item != null) Add(item);
        }

        public ReferenceCollection Clone() => new ReferenceCollection(this);

        /// <summary>The stored form: "|a|b|", or "" when empty.</summary>
        public override string ToString() => Count == 0 ? "" : "|" + string.Join("|", this) + "|";

        public static ReferenceCollection Parse(string value)
        {
            return new ReferenceCollection((value ?? "").Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0));
        }
    }
}
