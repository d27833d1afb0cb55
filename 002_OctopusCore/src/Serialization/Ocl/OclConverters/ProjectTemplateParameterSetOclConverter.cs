/*
 * Converts a project template parameter set to and from an OCL block. Parameters is the only
 * property it reads or writes. Instances are built through the type's non-public parameterless
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ProjectTemplateParameterSetOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(ProjectTemplateParameterSet);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            // Single throws if the type has no non-public parameterless constructor. A public-only
            // constructor would therefore fail here.
            return type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single(c => c.GetParameters().Length == 0).Invoke(null);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            var output = base.GetProperties(type)
                .Where(ShouldSerialize)
                .ToArray();

            return output;
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // Every property except Parameters is filtered out, whether or not it is marked
            // JsonIgnore.
            return property.Name == nameof(ProjectTemplateParameterSet.Parameters);
        }
    }
}
