/*
 * Converts project variables to and from an OCL block. Only the Variables property is read or
 * written. Instances are created through the non-public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Variables;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ProjectVariablesOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(ProjectVariables);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            // Throws from Single if the type lacks a non-public parameterless constructor.
            return type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single(c => c.GetParameters().Length == 0).Invoke(null);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type)
                .Where(ShouldSerialize)
                .ToArray();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // Variables is the single property kept, so everything else on the object is ignored.
            return property.Name == nameof(ProjectVariables.Variables);
        }
    }
}
