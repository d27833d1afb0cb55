/*
 * Records the full type names of modules already added in the container builder's own Properties,
 * so each module type is reported as new only once per builder.
 */
using System;
using System.Collections.Generic;
using Autofac;

namespace Octopus.Core
{
    public static class ModuleGuard
    {
        const string ContainerBuilderKey = "octopus.ModuleGuard";

        public static bool Add(ContainerBuilder builder, Module module)
        {
            if (!builder.Properties.TryGetValue(ContainerBuilderKey, out var existing) ||
                existing is not HashSet<string> added)
            {
                added = [];
                builder.Properties[ContainerBuilderKey] = added;
            }

            // Adding the same module type twice gives true, then false.
            var wasAdded = added.Add(module.GetType().FullName ?? throw new Exception("Can't use ModuleGuard on a module without a FullName"));
            return wasAdded;
        }
    }
}
