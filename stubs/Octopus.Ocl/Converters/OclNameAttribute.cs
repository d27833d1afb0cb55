// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Ocl.Converters;

/// <summary>
/// The element name a property is written and read under, in place of its name through the namer
/// (for a list of blocks, the name each block carries).
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
public class OclNameAttribute : Attribute
{
    public OclNameAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}

/// <summary>
/// The value an enum property takes when its attribute is missing; a property holding this value is
/// not written.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class OclDefaultEnumValueAttribute : Attribute
{
    public OclDefaultEnumValueAttribute(object defaultValue)
    {
        DefaultValue = defaultValue;
    }

    public object DefaultValue { get; }
}
