/*
 * Converts ProcessTemplateParameterValue to and from an OCL block named value. On writing, a value
 * that formats as a single-line quoted string becomes the block's label. Any other value is
 * written as a body attribute next to the remaining properties. Scope entries are written as one
 * array attribute per scope field, named through ScopeSpecificationNamer, and read back into a
 * ScopeSpecification. On reading, SetProperties compares the body value with any value already set
 * from the label and rejects them if they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Ocl;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Ocl.Converters;
using Octopus.Variables;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class ProcessTemplateParameterValueOclConverter : DefaultBlockOclConverter
    {
        static readonly ScopeSpecificationNamer Namer = new ScopeSpecificationNamer();

        /// <summary>
        /// The block is named value whatever property or object is being converted.
        /// </summary>
        protected override string GetName(OclConversionContext context, PropertyInfo propertyInfo, object obj)
        {
            return "value";
        }

        public override bool CanConvert(Type type)
        {
            return type == typeof(ProcessTemplateParameterValue);
        }

        protected override IEnumerable<string> GetLabels(object obj)
        {
            var value = (ProcessTemplateParameterValue)obj;
            // A single-line quoted value becomes the only label, and any other literal format
            // gives no label and leaves Value for the body in GetElements.
            return ValueIsSingleLineString(value) ? new[] { value.Value } : Array.Empty<string>();
        }

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            // At most one label is allowed; with none the value is read from the body, and several
            // labels are rejected rather than guessed at.
            if (block.Labels.Count > 1)
                throw new OclException("The block for a process template parameter value must contain only one label, the value of the parameter");
            if (block.Labels.Count == 1)
                ((ProcessTemplateParameterValue)target).Value = block.Labels[0];
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            var pv = (ProcessTemplateParameterValue)target;
            // Keeps the value that came from the label, because base.SetProperties can overwrite
            // Value from the body.
            var rawValue = pv.Value;

            // Scope attributes are taken out first so the base converter only sees ordinary
            // properties.
            var (scopeSpecification, otherElements) = ScopeSpecificationFromElements(elements);
            pv.Scope = scopeSpecification;

            base.SetProperties(context, type, otherElements, target);

            // An empty or missing label never conflicts. A label "a" with a body value "b" throws,
            // while a label "a" with no body value or an equal one is accepted.
            if (!rawValue.IsNullOrEmpty() && !rawValue.Equals(pv.Value))
                throw new OclException("Parameter has conflicting values");
        }

        public (ScopeSpecification ScopeSpecification, IEnumerable<IOclElement> OtherElements) ScopeSpecificationFromElements(IEnumerable<IOclElement> elements)
        {
            // Splits elements by whether their name is a scope name. The lookup returns an empty
            // group when one side has no members.
            var groups = elements.ToLookup(e => Namer.IsScopeName(e.Name));
            var scopeElements = groups[true];
            var otherElements = groups[false];

            var scopes = new Dictionary<ScopeField, ScopeValue>();
            foreach (var scopeElement in scopeElements)
            {
                if (scopeElement is not OclAttribute attribute)
                    throw new OclException($"Expected scope '{scopeElement.Name}' to be an attribute");

                if (attribute.Value is not string[] scopeVals)
                    throw new OclException($"Expected scope '{attribute.Name}' to be an array of scope values");

                // Indexer assignment means a later attribute for the same field replaces an
                // earlier one.
                var field = Namer.ToField(attribute.Name);
                scopes[field] = new ScopeValue(scopeVals);
            }

            var scopeSpecification = new ScopeSpecification(scopes);
            return new(scopeSpecification, otherElements);
        }

        /// <summary>
        /// Builds the body from the scope attributes, from Value only when it was not used as the
        /// label, and from every other serialisable property.
        /// </summary>
        protected override IEnumerable<IOclElement> GetElements(object obj, OclConversionContext context)
        {
            var poxProperties = new List<PropertyInfo>();

            var valueProperty = typeof(ProcessTemplateParameterValue).GetProperty("Value");
            var v = (ProcessTemplateParameterValue)obj;
            if (!ValueIsSingleLineString(v))
                poxProperties.Add(valueProperty);

            var elements = new List<IOclElement>();
            elements.AddRange(ElementsFromScopeSpecification(v.Scope));

            // Value is excluded here because it was added above only when needed. ShouldSerialize
            // drops Scope and Type.
            poxProperties.AddRange(
                GetProperties(obj.GetType())
                    .Where(ShouldSerialize)
                    .Except(new[] { valueProperty })
                    .ToList());

            elements.AddRange(GetElements(obj, poxProperties, context));

            // Attributes sort before nested blocks (false before true) and then by name, which
            // keeps the output order stable.
            return elements
                .OrderBy(e => e is OclBlock)
                .ThenBy(e => e.Name);
        }

        public IEnumerable<IOclElement> ElementsFromScopeSpecification(ScopeSpecification scopes)
        {
            var elements = new List<IOclElement>();
            // A null scope produces no scope attributes instead of failing.
            if (scopes != null)
            {
                foreach (var scope in scopes)
                {
                    var name = Namer.ToName(scope.Key);
                    var value = scope.Value.ToArray();
                    elements.Add(new OclAttribute(name, value));
                }
            }

            return elements;
        }

        static bool ValueIsSingleLineString(ProcessTemplateParameterValue value)
        {
            return OclStringLiteral.Create(value.Value).Format == OclStringLiteralFormat.SingleLineQuote;
        }

        /// <summary>
        /// Scope is written separately as scope attributes, Type is never written, and properties
        /// marked JsonIgnore are skipped.
        /// </summary>
        static bool ShouldSerialize(PropertyInfo property)
        {
            return property.Name is not (nameof(ProcessTemplateParameterValue.Scope) or nameof(ProcessTemplateParameterValue.Type))
                && property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }
    }
}
