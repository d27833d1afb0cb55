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

/// <summary>Marks a resource property that a client may set when it creates the resource, but not change afterwards.</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class WriteableOnCreateAttribute : Attribute
{
}

/// <summary>Marks a resource property that is never sent out (a secret that is only written).</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class NotReadableAttribute : Attribute
{
}

/// <summary>Marks a string property whose blank value comes in as no value (null).</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class NormalizeAttribute : Attribute
{
}

/// <summary>Marks a string property that holds an agent's identity: it comes in upper-cased, and a blank one as no value (null).</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class SquidAttribute : Attribute
{
}
