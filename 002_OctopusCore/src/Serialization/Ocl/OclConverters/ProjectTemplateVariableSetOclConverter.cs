/*
 * Converts a project template variable set to and from an OCL block. Variables is the only
 * property it reads or writes. Instances come from the non-public parameterless constructor, and
 * the result of reading is narrowed to the set type.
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
    public class ProjectTemplateVariableSetOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(ProjectTemplateVariableSet);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            // Reflection is used to reach the non-public constructor. Single throws when no such
            // parameterless constructor exists.
            return type.GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single(c => c.GetParameters().Length == 0).Invoke(null);
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            // With `as`, a base result of any other type becomes null instead of throwing.
            return base.FromElement(context, type, element, currentValue) as ProjectTemplateVariableSet;
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type)
                .Where(ShouldSerialize)
                .ToArray();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            // All properties other than Variables are skipped, including ones not marked
            // JsonIgnore.
            return property.Name == nameof(ProjectTemplateVariableSet.Variables);
        }
    }
}
