/*
 * Converts ProjectParameterValue to and from OCL blocks labelled with the parameter name and
 * holding a value attribute. On reading, CreateInstance builds the object from the label and the
 * value string, and SetLabels requires exactly one label. On writing, a blank name is refused, and
 * Name and JsonIgnore-marked properties are left out of the block body because the name is the
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
	public class ProjectParameterValueOclConverter : DefaultBlockOclConverter
	{
		static readonly IOclNamer namer = new SnakeCaseOclNamer();

		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			var oclBlock = (OclBlock)oclElement;

			// A block without labels gives an empty name here; SetLabels then throws because the
			// label count is not one.
			var name = oclBlock.Labels.Any() ? oclBlock.Labels[0] : string.Empty;
			var valueName = namer.FormatName(typeof(ProjectParameterValue).GetProperty("Value").Name);
			// The value must be a string attribute; for example, value = "eu-west" yields
			// "eu-west". A missing attribute, a non-string value or a nested block yields null and
			// throws below.
			var value = oclBlock.SingleOrDefault(e => e.Name == valueName) is OclAttribute nameElement
				? nameElement.Value as string
				: null;

			if (value == null)
				throw new OclException("A parameter value must contain a value");

			return new ProjectParameterValue(name, value);
		}

		protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
		{
			// The name becomes the block label, so a null, empty or whitespace name cannot be
			// written.
			if (string.IsNullOrWhiteSpace(((ProjectParameterValue)obj).Name))
			{
				throw new OclException("A parameter value must have a name");
			}
			return base.ConvertInternal(context, propertyInfo, obj);
		}

		public override bool CanConvert(Type type)
		{
			return type == typeof(ProjectParameterValue);
		}

		protected override void SetLabels(Type type, OclBlock block, object target)
		{
			var value = (ProjectParameterValue)target!;
			if (block.Labels.Count != 1)
				throw new OclException("The block for a parameter value must contain only one label, the name of the parameter");
			value.Name = block.Labels[0];
		}

		protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
		{
			return new[] { typeof(ProjectParameterValue).GetProperty("Name")! };
		}

		internal static bool ShouldSerialize(PropertyInfo property)
		{
			if (property.Name == "Name") return false;
			return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
		}

		protected override IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return base.GetProperties(type).Where(ShouldSerialize).ToArray();
		}
	}
}
