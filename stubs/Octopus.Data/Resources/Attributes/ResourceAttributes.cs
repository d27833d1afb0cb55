// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Data.Resources.Attributes;

/// <summary>Marks a resource property that a client may change; the others are read only.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class WriteableAttribute : Attribute
{
}

/// <summary>Marks a string property whose value has its surrounding white space taken off when it comes in.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class TrimAttribute : Attribute
{
}
