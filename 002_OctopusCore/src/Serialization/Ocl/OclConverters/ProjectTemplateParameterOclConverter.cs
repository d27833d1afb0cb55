/*
 * Converts a project template parameter to and from an OCL block. The parameter's Name becomes the
 * block's single label and is kept out of the block body. When writing, any `default_value`
 * element is dropped from the body. When reading, the base converter first fills the parameter's
 * properties. After that, each entry in Values is given the variable type that the parameter
 * computes through the injected control type registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ProjectTemplateParameterOclConverter : DefaultBlockOclConverter
    {
        private readonly IControlTypeRegistry controlTypeRegistry;

        public ProjectTemplateParameterOclConverter(IControlTypeRegistry controlTypeRegistry)
        {
            this.controlTypeRegistry = controlTypeRegistry;
        }

        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
        {
            // Fails before anything is written if the name is null, empty or whitespace. The name
            // becomes the block's only label, and a block without it would be rejected by
            // SetLabels when read back.
            if (String.IsNullOrWhiteSpace(((ProjectTemplateParameter)obj).Name))
            {
                throw new OclException("The Name of the project template parameter must be set");
            }

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(ProjectTemplateParameter);
        }

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            var parameter = (ProjectTemplateParameter)target;

            // A block with no label, or with two labels such as `"a" "b"`, is rejected. Exactly
            // one label is copied into Name.
            if (block.Labels.Count != 1)
            {
                throw new OclException("The block for a project template parameter must contain only one label, the Name of the parameter");
            }

            parameter.Name = block.Labels[0];
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
        {
            // Declares Name as the label property. ShouldSerialize removes Name from the body
            // properties, so the name appears only once.
            return new[] { typeof(ProjectTemplateParameter).GetProperty(nameof(ProjectTemplateParameter.Name))! };
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            return new ProjectTemplateParameter();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            if (property.Name == "Name")
            {
                return false; // Name is set using a label, so we don't want to serialize it again in the block
            }

            // Every other property is written unless it carries Newtonsoft's JsonIgnore attribute.
            return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            if (target is not ProjectTemplateParameter projectTemplateParameter)
            {
                throw new OclException("The object must be a ProjectTemplateParameter");
            }

            var elementsList = elements.ToList();
            base.SetProperties(context, type, elementsList, target);

            // This runs only after the base has populated the parameter, including Values. Each
            // value therefore receives the type computed from the parameter as it was just read,
            // and all values get the same type.
            foreach (var templateParameterValue in projectTemplateParameter.Values)
            {
                templateParameterValue.Type = projectTemplateParameter.GetVariableType(controlTypeRegistry);
            }
        }

        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            if (obj is not ProjectTemplateParameter)
            {
                throw new OclException("The object must be a ProjectTemplateParameter");
            }

            var output = base.GetElements(obj, properties, context).ToList();

            // Only the first element named `default_value`, if the base produced one, is removed
            // from the output. Every other element is returned in its original order.
            var defaultValueElement = output.FirstOrDefault(e => e.Name == "default_value");
            if (defaultValueElement != null)
            {
                output.Remove(defaultValueElement);
            }

            return output;
        }
    }
}
