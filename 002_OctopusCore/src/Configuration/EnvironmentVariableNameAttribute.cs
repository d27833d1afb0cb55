/*
 * Attribute whose Name replaces the property name in the environment variable lookup.
 */
using System;

namespace Octopus.Core.Configuration;

public class EnvironmentVariableNameAttribute : Attribute
{
    public EnvironmentVariableNameAttribute(string name) => this.Name = name;
    public string Name { get; }
}
