/*
 * Converts project template variables to and from OCL blocks. Only the Variables property is
 * exposed to the base block converter. Instances are built through a non-public parameterless
 * constructor. After reading, the owner type is forced to ProjectTemplate through its non-public
 * setter.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Variables;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ProjectTemplateVariablesOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(System.Type type)
        {
            return type == typeof(ProjectTemplateVariables);
        }

        protected override object CreateInstance(System.Type type, IOclElement oclElement)
        {
            // Single throws if the type has no non-public parameterless constructor.
            return type.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single(c => c.GetParameters().Length==0).Invoke(null);
        }

        public override object FromElement(OclConversionContext context, System.Type type, IOclElement element, object currentValue)
        {
            var result = base.FromElement(context, type, element, currentValue) as ProjectTemplateVariables;

            // A null result, whether the base returned null or another type, is returned as is
            // without setting the owner.
            if (result != null)
            {
                SetOwnerType(result, VariableSetOwnerType.ProjectTemplate);
            }

            return result;
        }

        private static void SetOwnerType(ProjectTemplateVariables projectTemplateVariables, VariableSetOwnerType ownerType)
        {
            var setter = typeof(ProjectTemplateVariables).GetProperty(nameof(ProjectTemplateVariables.OwnerType), BindingFlags.Instance | BindingFlags.Public)?.GetSetMethod(nonPublic: true);

            // If the property or its setter is missing, the owner type is left unchanged.
            if (setter == null)
            {
                return;
            }

            setter.Invoke(projectTemplateVariables, new object[]{ownerType});
        }

        protected override IEnumerable<PropertyInfo> GetProperties(System.Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            return property.Name == nameof(ProjectTemplateVariables.Variables);
        }
    }
}
