/*
 * A package that reports its dependencies as a list of strings.
 */
using System.Collections.Generic;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public interface IPackageWithDependencies : IPackage
    {
        List<string> GetDependencies();
    }
}
