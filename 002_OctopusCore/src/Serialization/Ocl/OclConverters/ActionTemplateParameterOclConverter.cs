/*
 * Converts ActionTemplateParameter objects to and from OCL blocks. The parameter's Name becomes
 * the block's only label, and its default value is written as a plain "default_value" attribute.
 * When writing, ConvertInternal rejects a blank name or a sensitive default before the base
 * converter runs. GetProperties drops Id, Name and JsonIgnore'd properties, and GetElements
 * replaces whatever the base built for default_value. When reading, CreateInstance makes an empty
 * parameter, SetLabels takes the name from the label, and SetProperties pulls out default_value
 * before handing the rest to the base, with setters going through the reflection extensions below.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ActionTemplateParameterOclConverter : DefaultBlockOclConverter
    {
        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
        {
            // obj is cast directly, so an object of any other type throws InvalidCastException
            // here rather than an OclException.
            var parameter = (ActionTemplateParameter)obj!;

            if (string.IsNullOrWhiteSpace(parameter.Name))
                throw new OclException("The Name of the parameter must be set");

            // The null-conditional lets a missing default value pass; only a default flagged
            // sensitive is rejected. GetElements repeats the same check.
            if (parameter.DefaultValue?.IsSensitive == true)
                throw new OclException("The default value of a parameter cannot be sensitive");

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(ActionTemplateParameter);
        }

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            var parameter = (ActionTemplateParameter)target;

            // A block with no label, or with two labels such as "a" and "b", is rejected, since
            // exactly one value can become the Name.
            if (block.Labels.Count != 1)
                throw new OclException("The block for a parameter must contain only one label, the Name of the parameter");

            parameter.SetName(block.Labels[0]);
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
        {
            // Name is reported as the label property, which is why ShouldSerialize keeps it out of
            // the ordinary attributes.
            return new[] {typeof(ActionTemplateParameter).GetProperty("Name")};
        }

        protected override object CreateInstance(Type type, IOclElement? oclElement)
        {
            return new ActionTemplateParameter();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            var name = property.Name;

            // Name travels in the block label and Id is left out, so neither is written or read as
            // an attribute.
            if (name is "Id" or "Name")
                return false;

            if (property.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                return false;

            return true;
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type)
                .Where(ShouldSerialize)
                .ToArray();
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            var parametersDef = target as ActionTemplateParameter;
            if (parametersDef == null)
            {
                throw new OclException("The object must be an ActionTemplateParameter");
            }

            var items = elements.ToList();
            // default_value is taken out of the list before the base call so the base never tries
            // to bind it to DefaultValue itself.
            var defaultValuesElement = items.FirstOrDefault(e => e.Name == "default_value");
            if (defaultValuesElement != null)
            {
                items.Remove(defaultValuesElement);

                // Only an attribute with a non-null value sets the default. A nested block named
                // default_value, or a null value, is dropped and the default stays unset. The
                // value is stored through ToString with IsSensitive false.
                if (defaultValuesElement is OclAttribute value && value.Name == "default_value" && value.Value != null)
                {
                    parametersDef.SetDefaultValue(new PropertyValue(value.Value.ToString()!, false));
                }
            }

            base.SetProperties(context, type, items, target);
        }

        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            var parametersDef = obj as ActionTemplateParameter;
            if (parametersDef == null)
            {
                throw new OclException("The object must be an ActionTemplateParameter");
            }

            var items = base.GetElements(obj, properties, context).ToList();
            // Whatever element the base produced for default_value is discarded and replaced below
            // with an attribute holding only the value string.
            var processDefaultValuesElement = items.FirstOrDefault(e => e.Name == "default_value");
            if (processDefaultValuesElement != null)
            {
                items.Remove(processDefaultValuesElement);
            }

            if (parametersDef.DefaultValue != null)
            {
                if (parametersDef.DefaultValue.IsSensitive)
                {
                    throw new OclException("The default value of a parameter cannot be sensitive");
                }

                // The attribute is appended, so default_value comes after all the other elements.
                items.Add(new OclAttribute("default_value", parametersDef.DefaultValue.Value));
            }

            return items;
        }
    }

    public static class ActionTemplateParameterOclExtensionMethods
    {
        public static void SetName(this ActionTemplateParameter parameter, string name)
        {
            parameter.SetProperty("Name", name);
        }

        public static void SetDefaultValue(this ActionTemplateParameter parameter, PropertyValue defaultValue)
        {
            parameter.SetProperty("DefaultValue", defaultValue);
        }

        static void SetProperty(this ActionTemplateParameter parameter, string property, object value)
        {
            // The property is looked up by name at runtime; the null-forgiving operator means an
            // unknown name throws NullReferenceException on SetValue.
            parameter.GetType().GetProperty(property)!.SetValue(parameter, value);
        }
    }
}
