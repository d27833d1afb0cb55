/*
 * Allowed only once per class, not inherited, and holds an optional array of property names.
 */
using System;

namespace Octopus.Core.Serialization.ExportModel;

[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public class GenerateIExportableAttribute : Attribute
{
    public string[]? IgnoreProperties { get; init; }
}
