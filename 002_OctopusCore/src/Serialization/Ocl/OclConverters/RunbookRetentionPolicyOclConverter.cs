/*
 * Reads a runbook retention policy by building the concrete policy object itself. CreateInstance
 * finds the snake_case type attribute and turns it into a RunbookRetentionPolicyType. From that it
 * picks the class, and for a count policy it reads the quantity and unit from the same block.
 * Because SetProperties does nothing, no property is assigned after construction, and any other
 * element in the block is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// The retention policy is a block naming its type; a count policy also holds quantity_to_keep and
    /// unit (Items when left out). The policy class is picked from the type, as the policy is
    /// abstract, and built through its constructor.
    /// </summary>
    public class RunbookRetentionPolicyOclConverter : DefaultBlockOclConverter
    {
        static readonly IOclNamer namer = new SnakeCaseOclNamer();

        public override bool CanConvert(Type type) => typeof(RunbookRetentionPolicy).IsAssignableFrom(type);

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            var block = (OclBody)oclElement;
            var typeName = namer.FormatName(nameof(RunbookRetentionPolicy.Type));
            // The type attribute must exist and hold a non-null value. A missing attribute, or a
            // nested block with that name, raises OclException. Two elements sharing the name make
            // SingleOrDefault throw.
            if (block.SingleOrDefault(e => e.Name == typeName) is not OclAttribute { Value: { } policyType })
                throw new OclException("A runbook retention policy must contain a type");

            // Forever and Default take no settings. A value that matches none of the three named
            // arms reaches the last arm, which raises an OclException naming it.
            return policyType.ToString()!.ToEnum<RunbookRetentionPolicyType>() switch
            {
                RunbookRetentionPolicyType.Forever => new ForeverRunbookRetentionPolicy(),
                RunbookRetentionPolicyType.Default => new DefaultRunbookRetentionPolicy(),
                RunbookRetentionPolicyType.Count => new CountBasedRunbookRetentionPolicy(GetQuantityToKeep(block), GetUnit(block)),
                var other => throw new OclException($"The runbook retention policy type '{other}' is not supported")
            };
        }

        static int GetQuantityToKeep(OclBody block)
        {
            var name = namer.FormatName(nameof(CountBasedRunbookRetentionPolicy.QuantityToKeep));
            // Only a value held as a long passes this test. A quantity that is missing, null, or
            // of another type, such as text or a decimal, raises OclException.
            if (block.SingleOrDefault(e => e.Name == name) is OclAttribute { Value: long quantityToKeep })
                return (int)quantityToKeep;
            throw new OclException("A count runbook retention policy must contain a quantity_to_keep");
        }

        static RunbookRetentionUnit GetUnit(OclBody block)
        {
            var name = namer.FormatName(nameof(CountBasedRunbookRetentionPolicy.Unit));
            // Unlike a missing type or quantity, a missing unit is not an error. Any non-null
            // value is converted from its text.
            if (block.SingleOrDefault(e => e.Name == name) is OclAttribute { Value: { } unit })
                return unit.ToString()!.ToEnum<RunbookRetentionUnit>();
            return RunbookRetentionUnit.Items;
        }

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            // Every value goes through the constructor in CreateInstance.
        }
    }
}
