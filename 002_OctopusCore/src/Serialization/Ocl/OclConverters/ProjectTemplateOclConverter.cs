/*
 * Converts ProjectTemplate to and from OCL blocks through the default block converter. It omits
 * Id, Slug, LastModified and JsonIgnore-marked properties, and places the name attribute before
 * all other elements. SetId assigns Id by reflection, because Id is filtered out of the converted
 * properties.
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
	public class ProjectTemplateOclConverter : DefaultBlockOclConverter
	{
		public override bool CanConvert(Type type)
		{
			return type == typeof(ProjectTemplate);
		}

		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			return new ProjectTemplate();
		}

		/// <summary>
		/// GetProperties uses this filter to exclude identity and timestamp fields and anything
		/// marked JsonIgnore.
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
			// Copied to an array so the name lookup and the concatenation below share one
			// enumeration of the base output.
			var elements = base.GetElements(obj, properties, context).ToArray();
			// Throws if two elements are named "name". If none is found, the original order is
			// returned; otherwise [steps, name] becomes [name, steps].
			var nameElement = elements.Where(x => x.Name == "name").SingleOrDefault();
			if (nameElement == null)
				return elements;
			return new IOclElement[] { nameElement }.Concat(elements.Where(x => x != nameElement));
		}
	}

	public static class ProjectTemplateOclExtensionMethods
	{
		public static void SetId(this ProjectTemplate projectTemplate, ProjectTemplateIdentifier id)
		{
			projectTemplate.SetProperty("Id", id);
		}

		static void SetProperty(this ProjectTemplate projectTemplate, string property, object value)
		{
			// GetProperty returns null for a name ProjectTemplate does not have, so the name
			// passed in must match a real property.
			projectTemplate.GetType().GetProperty(property).SetValue(projectTemplate, value);
		}
	}
}
