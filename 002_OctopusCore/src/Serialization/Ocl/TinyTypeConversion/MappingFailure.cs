/*
 * An immutable record of a value that could not be converted and where it occurred.
 */
namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion;

public class MappingFailure
{
    public MappingFailure(string unknownValue, string path)
    {
        UnknownValue = unknownValue;
        Path = path;
    }

    public string UnknownValue { get; }
    public string Path { get; }
}
