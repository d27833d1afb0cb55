using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A variable is a block labelled with its name, holding its value, type, description, scope and
    /// prompt. The id is not written: a variable read back gets a new one. Sensitive values are
    /// refused, as a literal secret would end up in the text file.
    /// </summary>
    public class VariableDeclarationOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
            => type == typeof(VariableDeclaration);

        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo, object obj)
        {
            var variable = (VariableDeclaration)obj;
            if (string.IsNullOrWhiteSpace(variable.Name))
                throw new OclException("A variable must have a name");
            if (variable.IsSensitive)
                throw new OclException($"The variable '{variable.Name}' is sensitive: sensitive values cannot be written to OCL");

            return base.ConvertInternal(context, propertyInfo, obj);
        }

        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
            => new[] { type.GetProperty("Name")! };

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            if (block.Labels.Count != 1)
                throw new OclException("The block for a variable must contain one label, the name of the variable");
            base.SetLabels(type, block, target);
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
            => base.GetProperties(type).Where(ShouldSerialize).ToArray();

        /// <summary>
        /// The id, the name (the label) and the values worked out from the others are left out, as
        /// are properties marked JsonIgnore.
        /// </summary>
        internal static bool ShouldSerialize(PropertyInfo property)
            => property.Name is not ("Id" or "Name" or "IsSensitive" or "IsPrompted")
               && property.GetSetMethod(nonPublic: true) != null
               && property.GetCustomAttribute<JsonIgnoreAttribute>() == null;

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            var result = base.FromElement(context, type, element, currentValue);
            if (result is VariableDeclaration variable && string.IsNullOrEmpty(variable.Id))
                variable.SetId(Guid.NewGuid().ToString());
            return result;
        }
    }
}
