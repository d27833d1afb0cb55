// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections.ObjectModel;

namespace Octopus.Ocl;

/// <summary>
/// One entry of an OCL body: an attribute (<c>name = value</c>) or a block (<c>name "label" { ... }</c>).
/// </summary>
public interface IOclElement
{
    string Name { get; set; }
}

/// <summary>
/// <c>name = value</c>. The value is what the parser read: a string, a long, a decimal, a bool, null,
/// a string[] (or object?[]) for a list and a Dictionary&lt;string, object?&gt; for a map; anything a
/// writer puts there is written in the same forms.
/// </summary>
public class OclAttribute : IOclElement
{
    public OclAttribute(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; set; }

    public object? Value { get; set; }

    public override string ToString() => $"{Name} = {OclWriter.FormatInline(Value)}";
}

/// <summary>
/// An ordered list of attributes and blocks: the inside of a block, or a whole document.
/// </summary>
public abstract class OclBody : Collection<IOclElement>, IOclElement
{
    protected OclBody()
    {
    }

    protected OclBody(IEnumerable<IOclElement> elements)
        : base(elements.ToList())
    {
    }

    public abstract string Name { get; set; }

    public void AddRange(IEnumerable<IOclElement> elements)
    {
        foreach (var element in elements)
            Add(element);
    }
}

/// <summary>
/// <c>name "label1" "label2" { body }</c>.
/// </summary>
public class OclBlock : OclBody
{
    public OclBlock(string name)
        : this(name, Array.Empty<string>(), Array.Empty<IOclElement>())
    {
    }

    public OclBlock(string name, IEnumerable<string> labels)
        : this(name, labels, Array.Empty<IOclElement>())
    {
    }

    public OclBlock(string name, IEnumerable<string> labels, IEnumerable<IOclElement> body)
        : base(body)
    {
        Name = name;
        Labels = labels.ToList();
    }

    public override string Name { get; set; }

    public List<string> Labels { get; }

    public override string ToString() => new OclWriter(new OclSerializerOptions()).Write(new OclDocument(new IOclElement[] { this })).TrimEnd();
}

/// <summary>
/// The top level of an OCL file. Built from elements, it holds those elements (a block passed in
/// gives its body, since a block is itself a list of elements).
/// </summary>
public class OclDocument : OclBody
{
    public OclDocument()
    {
    }

    public OclDocument(IEnumerable<IOclElement> elements)
        : base(elements)
    {
    }

    public override string Name
    {
        get => string.Empty;
        set { }
    }

    public override string ToString() => new OclWriter(new OclSerializerOptions()).Write(this);
}
