/*
 * Converts CompliancePolicy objects to and from OCL blocks with the default block converter. It
 * leaves out Id, Slug, LastModified and any JsonIgnore'd property, and writes the name element
 * first. On read, new instances start from CompliancePolicy.Empty(). SetId lets callers assign the
 * identifier that the OCL does not carry.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class CompliancePolicyOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(CompliancePolicy);
        }

        protected override object CreateInstance(Type type, IOclElement? oclElement)
        {
            return CompliancePolicy.Empty();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            var name = property.Name;

            // Because GetProperties filters through this method, these three names are excluded
            // when reading as well as when writing.
            if (name is "Id" or "Slug" or "LastModified")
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

        protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
        {
            var elements = base.GetElements(obj, properties, context).ToArray();

            // SingleOrDefault throws if the base emitted more than one element named "name".
            var nameElement = elements.Where(x => x.Name == "name").SingleOrDefault();
            if (nameElement is null)
            {
                // No point reordering, so just return early and keep things simple
                return elements;
            }

            // Put the name at the top
            return new[] { nameElement }.Concat(elements.Where(x => x != nameElement));
        }
    }

    public static class CompliancePolicyOclExtensionMethods
    {
        public static void SetId(this CompliancePolicy compliancePolicy, CompliancePolicyIdentifier id)
        {
            compliancePolicy.SetProperty("Id", id);
        }

        static void SetProperty(this CompliancePolicy compliancePolicy, string property, object value)
        {
            // The property is found by name at runtime; the null-forgiving operator means an
            // unknown name throws NullReferenceException on SetValue.
            compliancePolicy.GetType().GetProperty(property)!.SetValue(compliancePolicy, value);
        }
    }


}
