/*
 * Holds parameter values split by kind into four mutable lists: plain strings, sensitive values,
 * packages and projects.
 */
using System.Collections.Generic;

namespace Octopus.Core.Model.Projects
{
    public interface IHaveParameterValues
    {
        List<StringParameterValue> ParameterValues { get; }
        List<SensitiveParameterValue> SensitiveParameterValues { get; }
        List<PackageParameterValue> PackageParameterValues { get; }
        List<ProjectParameterValue> ProjectParameterValues { get; }
    }
}
