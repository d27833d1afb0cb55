// Stand-in for the Octopus.TinyTypes library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.TinyTypes.Json;

/// <summary>Declares, on an assembly, a tiny type that the assembly defines (one attribute per type).</summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class RegisterTinyTypeAttribute : Attribute
{
    public RegisterTinyTypeAttribute(Type tinyType)
    {
        TinyType = tinyType;
    }

    public Type TinyType { get; }
}
