/*
 * Converts ProcessTemplateParameter to and from OCL blocks labelled with the parameter's Name.
 * Writing refuses a blank Name and drops the default_value element. Reading takes Name from the
 * single label and fills the other properties through the base converter. It then stamps each
 * entry in Values with the variable type the parameter resolves through the injected control type
 * registry, so that step must follow base.SetProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Model;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Variables;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
	public class ProcessTemplateParameterOclConverter : DefaultBlockOclConverter
	{
		/// <summary>
		/// Used only in SetProperties to resolve the variable type given to each value.
		/// </summary>
		readonly IControlTypeRegistry controlTypeRegistry;

		public ProcessTemplateParameterOclConverter(IControlTypeRegistry controlTypeRegistry)
		{
			this.controlTypeRegistry = controlTypeRegistry;
		}
		
		protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
		{
			// Name is written as the block label, so a null, empty or whitespace Name cannot
			// produce a valid block.
			if (string.IsNullOrWhiteSpace(((ProcessTemplateParameter) obj).Name))
			{
				throw new OclException("The Name of the parameter must be set");
			}
			return base.ConvertInternal(context, propertyInfo, obj);
		}

		public override bool CanConvert(Type type)
		{
			return type == typeof(ProcessTemplateParameter);
		}

		protected override void SetLabels(Type type, OclBlock block, object target)
		{
			var variableSet = (ProcessTemplateParameter)target!;
			// Both zero labels and several labels are rejected; for example, a block with labels
			// "region" and "zone" throws.
			if (block.Labels.Count != 1)
				throw new OclException("The block for a process template parameter must contain only one label, the Name of the parameter");
			variableSet.Name = block.Labels[0];
		}

		protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
		{
			return new[] { typeof(ProcessTemplateParameter).GetProperty("Name")! };
		}


		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			return new ProcessTemplateParameter();
		}

		internal static bool ShouldSerialize(PropertyInfo property)
		{
			// Name is excluded from the body because it travels as the block label.
			if (property.Name == "Name") return false;
			return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
		}

		protected override IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			return base.GetProperties(type).Where(ShouldSerialize).ToArray();
		}

		protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
		{
			if (target is not ProcessTemplateParameter templateParameter)
			{
				throw new OclException("The object must be a ProcessTemplateParameter");
			}
			
			// Materialized so the base converter receives a concrete list.
			var enumerable = elements.ToList();
			// The base converter runs first so Values is populated before each entry's Type is
			// overwritten; an empty Values leaves nothing to stamp.
			base.SetProperties(context, type, enumerable, target);
			foreach (var templateValue in templateParameter.Values)
			{
				templateValue.Type = templateParameter.GetVariableType(controlTypeRegistry);
			}
		}

		protected override IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
		{
			if (obj is not ProcessTemplateParameter target)
			{
				throw new OclException("The object must be a ProcessTemplateParameter");
			}
			var elements = base.GetElements(obj, properties, context).ToList();
			// Only the first default_value element is removed. Without one, the list is returned
			// unchanged.
			var element = elements.FirstOrDefault(e => e.Name == "default_value");
			if (element != null)
			{
				elements.Remove(element);
			}
			return elements;
		}
	}
}
