/*
 * Converts process template parameter values and upgrade constraints to and from OCL elements, and
 * sets the Id of TemplatedProjectValues by reflection. A parameter value whose text fits a
 * single-line quoted string is written as the block's only label; any other value becomes a
 * "value" attribute inside the block. Scope attributes and the remaining serializable properties
 * are written alongside it. Reading accepts either form and rejects a value given both ways when
 * the two differ. Scope names are mapped to and from scope fields by one shared
 * ScopeSpecificationNamer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public static class TemplatedProjectValuesOclExtensionMethods
    {
        public static void SetId(this TemplatedProjectValues processTemplateUsage, TemplatedProjectValuesIdentifier id)
        {
            SetProperty(processTemplateUsage, "Id", id);
        }

        /// <summary>
        /// The property is found on the runtime type by its public name. If none exists,
        /// GetProperty returns null and the SetValue call throws a NullReferenceException.
        /// </summary>
        static void SetProperty(this TemplatedProjectValues processTemplateUsage, string property, object value)
        {
            processTemplateUsage
                .GetType()
                .GetProperty(property)
                .SetValue(processTemplateUsage, value);
        }
    }

    public class TemplateParameterValueOclConverter : DefaultBlockOclConverter
    {
        /// <summary>
        /// Every parameter value block gets the fixed name "value", whatever property holds it.
        /// </summary>
        protected override string GetName(OclConversionContext context, PropertyInfo propertyInfo, object obj)
        {
            return "value";
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(TemplateParameterValue);
        }

        protected override IEnumerable<string> GetLabels(object obj)
        {
            var value = (TemplateParameterValue)obj;
            // For example, the text abc becomes the label, while text containing a line break
            // yields no label and is written by GetElements instead.
            if (!ValueIsSingleLineString(value))
            {
                // The value is multi-line string or encrypted sensitive value, serialize it as an attribute rather than here as a label
                return Array.Empty<string>();
            }

            return new[] { value.Value.Value };
        }

        /// <summary>
        /// Mirrors GetLabels: exactly one label carries the value, and more than one is rejected.
        /// </summary>
        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            // No label means the value was written as an attribute and is read in SetProperties.
            if (block.Labels.Count == 0)
                return;
            if (block.Labels.Count != 1)
                throw new OclException("The block for a process template parameter value must contain only one label, the value of the parameter");
            ((TemplateParameterValue)target).Value = new PropertyValue(block.Labels[0]);
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            var value = (TemplateParameterValue)target;
            // Captured before the attributes are applied, so a value already on the target, such
            // as one from a label, can be compared with the result afterwards.
            var originalValue = value.Value;

            (ScopeSpecification scope, List<IOclElement> valueElements) = ScopeSpecificationFromElements(elements);
            value.Scope = scope;

            // Matching ignores case. Only the first match is taken out, so the base converter
            // never sees it as an ordinary property.
            var valueElement = valueElements.FirstOrDefault(e => e.Name.Equals("value", StringComparison.CurrentCultureIgnoreCase));
            if (valueElement != null)
            {
                valueElements.Remove(valueElement);
                if (valueElement is OclAttribute oclAttribute && oclAttribute.Value != null)
                {
                    // Non-string literals fall back to ToString, so a numeric attribute is stored
                    // as its text form.
                    var valueString = oclAttribute.Value is OclStringLiteral literal ? literal.Value : oclAttribute.Value.ToString();
                    value.Value = new PropertyValue(valueString!);
                }
            }

            base.SetProperties(context, type, valueElements, target);

            // Throws only when a value existed on entry and the attributes replaced it with a
            // different one. Equal values given twice are accepted.
            if (originalValue.HasValue && !originalValue.Equals(value.Value))
            {
                throw new OclException("Parameter has conflicting values");
            }
        }

        public (ScopeSpecification, List<IOclElement>) ScopeSpecificationFromElements(IEnumerable<IOclElement> elements)
        {
            // Splits the elements by whether the namer recognizes them as scope names. A missing
            // group yields an empty sequence, not an error.
            var groupedElements = elements.ToLookup(e => Namer.IsScopeName(e.Name));

            var scopeElements = groupedElements[true];
            var otherElements = groupedElements[false];

            var scopes = new Dictionary<ScopeField, ScopeValue>();
            foreach (var element in scopeElements)
            {
                if (element is not OclAttribute scopeAttribute)
                    throw new OclException($"Expected scope '{element.Name}' to be an attribute");

                // Each scope must be an attribute holding a string array. Any other value type
                // fails here.
                var values = scopeAttribute.Value as string[];
                if (values == null)
                    throw new OclException($"Expected scope '{scopeAttribute.Name}' to be an array of scope values");

                var field = Namer.ToField(scopeAttribute.Name);
                // If two names map to the same field, the later one overwrites the earlier.
                scopes[field] = new ScopeValue(values);
            }

            return (new ScopeSpecification(scopes), otherElements.ToList());
        }

        /// <summary>
        /// Emits the value only when it cannot be a label, then scopes, then other properties
        /// except Value itself, which is why valueProperty is excluded.
        /// </summary>
        protected override IEnumerable<IOclElement> GetElements(object obj, OclConversionContext context)
        {
            var attributeProperties = new List<PropertyInfo>();

            // Only serialize the `value` as an attribute if it is a single line string
            var valueProperty = typeof(TemplateParameterValue).GetProperty(nameof(TemplateParameterValue.Value))!;
            var value = (TemplateParameterValue)obj;
            var elements = new List<IOclElement>();
            if (!ValueIsSingleLineString(value))
            {
                var innerValueProperty = typeof(PropertyValue).GetProperty(nameof(PropertyValue.Value));
                if (innerValueProperty != null)
                    elements.AddRange(GetElements(value.Value, new[] { innerValueProperty }, context));
            }

            elements.AddRange(ElementsFromScopeSpecification(value.Scope));
            attributeProperties.AddRange(GetProperties(obj.GetType()).Where(ShouldSerialize).Except(new[] { valueProperty }).ToList());

            elements.AddRange(GetElements(obj, attributeProperties, context));
            // false sorts before true, so attributes come before blocks, each group ordered by
            // name.
            return elements.OrderBy(e => e is OclBlock).ThenBy(e => e.Name);
        }


        public IEnumerable<IOclElement> ElementsFromScopeSpecification(ScopeSpecification scopes)
        {
            var elements = new List<IOclElement>();
            foreach (var keyValuePair in scopes)
            {
                var name = Namer.ToName(keyValuePair.Key);
                // Each scope field becomes one attribute whose value is the array of that field's
                // scope values.
                var values = keyValuePair.Value.ToArray();
                elements.Add(new OclAttribute(name, values));
            }

            return elements;
        }

        /// <summary>
        /// Builds the literal only to read the format OCL would pick for this text. That format
        /// decides label versus attribute.
        /// </summary>
        static bool ValueIsSingleLineString(TemplateParameterValue value) => OclStringLiteral.Create(value.Value.Value).Format == OclStringLiteralFormat.SingleLineQuote;

        static readonly ScopeSpecificationNamer Namer = new();

        /// <summary>
        /// Scope is written separately by ElementsFromScopeSpecification, and properties marked
        /// JsonIgnore are skipped as in JSON.
        /// </summary>
        static bool ShouldSerialize(PropertyInfo property)
        {
            var nameToIgnore = new string[]
            {
                "Scope",
                "Type",
                "OclIdentifier"
            };
            if (nameToIgnore.Contains(property.Name)) return false;

            var ignoreAttribute = property.GetCustomAttribute<JsonIgnoreAttribute>();

            return ignoreAttribute == null;
        }
    }

    public class UpgradeConstraintOclConverter : IOclConverter
    {
        public bool CanConvert(Type type)
        {
            return type == typeof(UpgradeConstraint);
        }

        public object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            // A non-null attribute value is cast straight to string. A block, or an attribute with
            // a null value, leaves the current value unchanged.
            if (element is OclAttribute attribute && attribute.Value != null)
            {
                return UpgradeConstraint.Create((string)attribute.Value);
            }
            return currentValue;
        }

        static readonly Octopus.Ocl.Namers.IOclNamer Namer = new SnakeCaseOclNamer();

        public IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo propertyInfo, object value)
        {
            var constraint = (UpgradeConstraint) value;
            // Only the version mask is written, under the snake-case form of its name.
            yield return new OclAttribute(Namer.FormatName("VersionMask"), constraint.VersionMask);
        }

        public OclDocument ToDocument(OclConversionContext context, object obj)
        {
            // Upgrade constraints exist only as nested attributes, never as a whole document.
            throw new NotSupportedException("This type does not support conversion to the OCL root document");
        }
    }
}
