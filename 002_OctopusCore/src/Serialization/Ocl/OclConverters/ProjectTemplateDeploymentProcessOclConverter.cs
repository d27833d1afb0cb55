/*
 * Converts ProjectTemplateDeploymentProcess to and from OCL. Writing emits every property except
 * Id, ProcessOrder and JsonIgnore-marked ones, then arranges the resulting step blocks with
 * ProcessOclSerializer.ReorderProcess. Reading validates the elements through
 * ProcessOclDeserializer and deserializes them into the current value or a new instance.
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
	public class ProjectTemplateDeploymentProcessOclConverter : DefaultBlockOclConverter
	{
		public override bool CanConvert(Type type)
		{
			return type == typeof(ProjectTemplateDeploymentProcess);
		}

		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			// Invokes the only non-public parameterless instance constructor. Single throws if
			// there is none or more than one.
			return type
				.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
				.Single(c => c.GetParameters().Length == 0)
				.Invoke(null);
		}

		protected override IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return base.GetProperties(type).Where(ShouldSerialize).ToArray();
		}

		protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
		{
			var elements = base.GetElements(obj, properties, context);
			var templateDeploymentProcess = (ProjectTemplateDeploymentProcess)obj;
			// ReorderProcess requires each element to be a block labelled with a step slug, so any
			// non-block element left in the output throws. Sequence is carried by element order,
			// which is why ProcessOrder is excluded.
			return ProcessOclSerializer.ReorderProcess(elements, templateDeploymentProcess);
		}

		public override object FromElement(OclConversionContext context, Type type, IOclElement element, object currentValue)
		{
			var validElements = ProcessOclDeserializer.GetValidProcessElements(element, type);
			// An existing instance is filled in place; a new one is created only when currentValue
			// is not this type.
			var process = (currentValue as ProjectTemplateDeploymentProcess) ?? (ProjectTemplateDeploymentProcess)CreateInstance(type, element);
			ProcessOclDeserializer.DeserializeProcessElements(context, validElements, process);
			return process;
		}

		internal static bool ShouldSerialize(PropertyInfo property)
		{
			if (property.Name == "Id" ||
				property.Name == "ProcessOrder")
			{
				return false;
			}
			return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
		}
	}
}
