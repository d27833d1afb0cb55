/*
 * Reads and writes RunbookRetentionPeriod as an OCL block. Reading builds the object in
 * CreateInstance from the attributes for QuantityToKeep and Unit, named by the snake-case namer,
 * and passes both to the constructor. SetProperties then does nothing. Writing uses the base
 * converter with properties marked JsonIgnore filtered out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class RunbookRetentionPeriodOclConverter : DefaultBlockOclConverter
    {
        static readonly IOclNamer namer = new SnakeCaseOclNamer();

        public override bool CanConvert(Type type)
        {
            return type == typeof(RunbookRetentionPeriod);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            var block = (OclBody)oclElement;

            var quantityToKeep = GetQuantityToKeep(block);
            var units = GetUnits(block);

            return new RunbookRetentionPeriod(quantityToKeep, units);
        }

        static int GetQuantityToKeep(OclBody block)
        {
            var quantityToKeepOclElementName = namer.FormatName(typeof(RunbookRetentionPeriod).GetProperty(nameof(RunbookRetentionPeriod.QuantityToKeep))?.Name!);
            // SingleOrDefault throws if the block repeats this attribute.
            var element = block.SingleOrDefault(e => e.Name == quantityToKeepOclElementName);

            // OCL numbers arrive here as long and are cast to int. A missing attribute or a
            // non-long value gives 0.
            if (element is OclAttribute { Value: long quantityToKeepFromElement })
                return (int)quantityToKeepFromElement;

            return 0;
        }

        static RunbookRetentionUnit GetUnits(OclBody block)
        {
            var unitsOclElementName = namer.FormatName(typeof(RunbookRetentionPeriod).GetProperty(nameof(RunbookRetentionPeriod.Unit))?.Name!);

            // Any non-null value is converted to text and passed through ToEnum to get the unit.
            if (block.SingleOrDefault(e => e.Name == unitsOclElementName) is OclAttribute { Value: { } unitsFromElement })
                return unitsFromElement.ToString()!.ToEnum<RunbookRetentionUnit>();

            // Without a unit attribute, the period defaults to Items.
            return RunbookRetentionUnit.Items;
        }

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            return base.GetProperties(type).Where(ShouldSerialize).ToArray();
        }

        internal static bool ShouldSerialize(PropertyInfo property)
        {
            return property.GetCustomAttribute<JsonIgnoreAttribute>() == null;
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            //quantity to keep and units should be created in the CreateInstance function, so do nothing
        }
    }
}
