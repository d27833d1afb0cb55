// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Ocl;

public interface IOclSerializer
{
    string Serialize(object? obj);
    string Serialize(OclDocument document);
    T Deserialize<T>(string ocl);
    T Deserialize<T>(OclDocument document);
    OclDocument ToOclDocument(object obj);
}

/// <summary>
/// Settings for one serializer: the converters tried before the built-in ones (in order, the first
/// that can convert a type wins), the namer for property names, and how text is laid out.
/// </summary>
public class OclSerializerOptions
{
    public List<IOclConverter> Converters { get; } = new();

    public IOclNamer Namer { get; set; } = new SnakeCaseOclNamer();

    public string DefaultHeredocTag { get; set; } = "EOT";

    public char IndentChar { get; set; } = ' ';

    public int IndentDepth { get; set; } = 4;
}

/// <summary>
/// Turns objects into OCL text and back, through the converters of its options.
/// </summary>
public class OclSerializer : IOclSerializer
{
    readonly OclSerializerOptions options;

    public OclSerializer()
        : this(new OclSerializerOptions())
    {
    }

    public OclSerializer(OclSerializerOptions options)
    {
        this.options = options;
    }

    public string Serialize(object? obj)
    {
        if (obj is null)
            return string.Empty;
        return Serialize(ToOclDocument(obj));
    }

    public string Serialize(OclDocument document)
        => new OclWriter(options).Write(document);

    public T Deserialize<T>(string ocl)
        => Deserialize<T>(OclParser.Parse(ocl));

    public T Deserialize<T>(OclDocument document)
    {
        if (typeof(T).IsAssignableFrom(typeof(OclDocument)))
            return (T)(object)document;

        var context = new OclConversionContext(options);
        return (T)context.GetConverterFor(typeof(T)).FromElement(context, typeof(T), document, null)!;
    }

    public OclDocument ToOclDocument(object obj)
    {
        if (obj is OclDocument document)
            return document;

        var context = new OclConversionContext(options);
        return context.GetConverterFor(obj.GetType()).ToDocument(context, obj);
    }
}
