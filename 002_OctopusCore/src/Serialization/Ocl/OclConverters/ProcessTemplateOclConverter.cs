/*
 * Converts ProcessTemplate to and from OCL blocks by narrowing the default block converter. It
 * leaves out Id, Slug, LastModified and JsonIgnore-marked properties, and moves the name attribute
 * to the front. SetId assigns Id by reflection, because Id is filtered out of the converted
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
	public class ProcessTemplateOclConverter : DefaultBlockOclConverter
	{
		public override bool CanConvert(Type type)
		{
			return type == typeof(ProcessTemplate);
		}

		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			return new ProcessTemplate();
		}

		/// <summary>
		/// GetProperties uses this filter to drop identity and timestamp fields and anything marked
		/// JsonIgnore.
		/// </summary>
		internal static bool ShouldSerialize(PropertyInfo property)
		{
			if (property.Name == "Id" ||
				property.Name == "Slug" ||
				property.Name == "LastModified")
			{
				return false;
			}
			return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
		}

		protected override IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return base.GetProperties(type).Where(ShouldSerialize).ToArray();
		}

		protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
		{
			// Materialized once so the lookup and the reordering below do not enumerate the base
			// result twice.
			var elements = base.GetElements(obj, properties, context).ToArray();
			// SingleOrDefault throws if more than one element is named "name". With no such
			// element, the base order is kept; otherwise [description, name, steps] becomes [name,
			// description, steps].
			var nameElement = elements.Where(x => x.Name == "name").SingleOrDefault();
			if (nameElement == null)
				return elements;
			return new IOclElement[] { nameElement }.Concat(elements.Where(x => x != nameElement));
		}
	}

	public static class ProcessTemplateOclExtensionMethods
	{
		public static void SetId(this ProcessTemplate processTemplate, ProcessTemplateIdentifier id)
		{
			processTemplate.SetProperty("Id", id);
		}

		/// <summary>
		/// GetProperty returns null for a name the type lacks, so the property name must exist on
		/// ProcessTemplate.
		/// </summary>
		static void SetProperty(this ProcessTemplate processTemplate, string property, object value)
		{
			processTemplate.GetType().GetProperty(property).SetValue(processTemplate, value);
		}
	}
}
