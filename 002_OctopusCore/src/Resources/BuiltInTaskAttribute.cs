using System;

namespace Octopus.Core.Resources;

/// <summary>
/// Marks a type that describes a built-in server task. The task type list is read from these
/// attributes: Name is the task name a server task carries, DisplayName the name shown to people.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class BuiltInTaskAttribute : Attribute
{
    public BuiltInTaskAttribute(string name, string displayName)
    {
        Name = name;
        DisplayName = displayName;
    }

    public string Name { get; }
    public string DisplayName { get; }
}
