/*
 * Converts ProcessTemplateUsage to and from OCL blocks whose single label is the usage's slug.
 * Reading builds the object in CreateInstance from the label plus the name, process_template_slug
 * and upgrade-constraint attributes read straight from the block. The base converter then fills
 * the remaining writable properties and sets the slug from the label, and FromElement finally
 * copies the slug into Id. Writing requires a slug and a name, and refuses usages that hold
 * sensitive parameter values.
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
	public class ProcessTemplateUsageOclConverter : DefaultBlockOclConverter
	{
		/// <summary>
		/// Turns property names into snake case to find matching attributes; for example,
		/// ProcessTemplateSlug becomes process_template_slug.
		/// </summary>
		static readonly IOclNamer namer = new SnakeCaseOclNamer();

		protected override object CreateInstance(Type type, IOclElement oclElement)
		{
			var oclBlock = (OclBlock)oclElement;

			// A block without labels gives an empty id here; SetLabels rejects any block that does
			// not have exactly one label.
			var id = oclBlock.Labels.Any() ? oclBlock.Labels[0] : string.Empty;

			var nameName = namer.FormatName(typeof(ProcessTemplateUsage).GetProperty("Name").Name);

			// Only an attribute with a string value counts. A nested block of that name, or a
			// non-string value, yields null and fails the check below, and SingleOrDefault throws
			// if the name appears twice.
			var name = oclBlock.SingleOrDefault(e => e.Name == nameName) is OclAttribute nameElement
				? nameElement.Value as string
				: null;

			var processTemplateSlugName = namer.FormatName(typeof(ProcessTemplateUsage).GetProperty("ProcessTemplateSlug").Name);

			var processTemplateSlug = oclBlock.SingleOrDefault(e => e.Name == processTemplateSlugName) is OclAttribute processTemplateElement
				? processTemplateElement.Value as string
				: null;

			// This name comes from the property's OclName attribute when present; otherwise it is
			// the raw property name.
			var versionMaskName = GetPropertyOclName(typeof(ProcessTemplateUsage).GetProperty("UpgradeConstraint")!);

			var versionMask = oclBlock.SingleOrDefault(e => e.Name == versionMaskName) is OclAttribute versionMaskElement
				? versionMaskElement.Value as string
				: null;

			if (name == null)
				throw new OclException("A process template usage must contain a name");

			if (processTemplateSlug == null)
				throw new OclException("A process template usage must contain a process_template_slug");

			if (versionMask == null)
				throw new OclException("A process template usage must contain a version_mask");

			// The label is passed as two of the constructor arguments, and the constraint text is
			// parsed by UpgradeConstraint.Create.
			return new ProcessTemplateUsage(id, name, id, processTemplateSlug, UpgradeConstraint.Create(versionMask), false);
		}

		protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo propertyInfo, object obj)
		{
			var template = (ProcessTemplateUsage)obj;
			if (string.IsNullOrWhiteSpace(template.Slug))
				throw new OclException("A process template usage must have a slug");
			if (string.IsNullOrWhiteSpace(template.Name))
				throw new OclException("A process template usage must have a name");
			// Any sensitive parameter value stops the write, so such values never appear in OCL
			// text.
			if (template.SensitiveParameterValues.Any())
				throw new OclException("Can not write sensitive values to OCL");
			return base.ConvertInternal(context, propertyInfo, obj);
		}

		public override bool CanConvert(Type type)
		{
			return type == typeof(ProcessTemplateUsage);
		}

		protected override void SetLabels(Type type, OclBlock block, object target)
		{
			var variableSet = (ProcessTemplateUsage)target!;
			if (block.Labels.Count != 1)
				throw new OclException("The block for a process template usage must contain one label, the slug of the process template usage.");
			variableSet.ChangeSlug(block.Labels[0]);
		}

		protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
		{
			return new[] { typeof(ProcessTemplateUsage).GetProperty("Slug")! };
		}

		protected override IEnumerable<PropertyInfo> GetProperties(Type type)
		{
			// ShouldSerialize keeps only writable properties other than Id.
			return base.GetProperties(type).Where(ShouldSerialize);
		}

		public override object FromElement(OclConversionContext context, Type type, IOclElement element, object currentValue)
		{
			var result = base.FromElement(context, type, element, currentValue);
			if (result is ProcessTemplateUsage ptu)
			{
				// Id is excluded from the converted properties, so it is set here from the slug;
				// for example, label "deploy-web" gives both Slug and Id "deploy-web".
				ptu.SetId(ptu.Slug);
			}

			return result;
		}

		internal static bool ShouldSerialize(PropertyInfo property)
		{
			if (property.Name == "Id") return false;
			// Read-only properties are skipped, so values that can only be set through the
			// constructor come from CreateInstance.
			return property.CanWrite;
		}

		string GetPropertyOclName(PropertyInfo property)
		{
			// With an OclName attribute, its name is snake-cased by the namer; the fallback
			// returns the property name unformatted.
			if (property.CustomAttributes.Any(a => a.AttributeType == typeof(OclNameAttribute)))
			{
				var attribute = property.GetCustomAttribute<OclNameAttribute>();
				var name = attribute!.Name;
				return namer.FormatName(name);
			}

			return property.Name;
		}
	}
	
	public static class ProcessTemplateUsageOclExtensionMethods
	{
		public static void SetId(this ProcessTemplateUsage processTemplateUsage, string id)
		{
			processTemplateUsage.SetProperty("Id", id);
		}

		private static void SetProperty(this ProcessTemplateUsage processTemplateUsage, string property, object value)
		{
			processTemplateUsage.GetType().GetProperty(property).SetValue(processTemplateUsage, value);
		}
	}
}
