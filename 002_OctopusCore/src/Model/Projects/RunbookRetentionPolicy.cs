/*
 * Runbook retention policies of three kinds (Default, Forever and count-based), with value
 * equality and a Json.NET converter that chooses the concrete class from the Type value. The base
 * Equals(object) filters out null, identical references and differing runtime types before calling
 * each subclass's protected Equals, so those overrides only receive an object of their own class.
 * A count-based policy holds a positive quantity and a unit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model.Cloning;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Shared.Util;
using Octopus.TinyTypes;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Model.Projects
{
    public abstract class RunbookRetentionPolicy : IDeepCloneable<RunbookRetentionPolicy>
    {
        /// <summary>
        /// Returns the same instance instead of a copy. The subclasses shown expose no setters
        /// beyond init.
        /// </summary>
        public RunbookRetentionPolicy DeepClone() => this;

        public abstract RunbookRetentionPolicyType Type { get; }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Comparing exact runtime types makes a Default policy and a Forever policy unequal
            // without reaching the protected Equals.
            if (obj.GetType() != GetType()) return false;
            return Equals((RunbookRetentionPolicy)obj);
        }

        public abstract override int GetHashCode();
        protected abstract bool Equals(RunbookRetentionPolicy other);

        public abstract override string ToString();
    }

    public class ForeverRunbookRetentionPolicy : RunbookRetentionPolicy
    {
        public override RunbookRetentionPolicyType Type => RunbookRetentionPolicyType.Forever;

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }

        protected override bool Equals(RunbookRetentionPolicy other)
        {
            // Type alone decides equality because a Forever policy holds no other state, which
            // matches GetHashCode hashing only Type.
            return other.Type == RunbookRetentionPolicyType.Forever;
        }

        public override string ToString()
        {
            return $"RunbookRetentionPolicy:Keep Forever";
        }
    }

    public class DefaultRunbookRetentionPolicy : RunbookRetentionPolicy
    {
        public override RunbookRetentionPolicyType Type => RunbookRetentionPolicyType.Default;

        public override int GetHashCode()
        {
            return Type.GetHashCode();
        }

        protected override bool Equals(RunbookRetentionPolicy other)
        {
            return other.Type == RunbookRetentionPolicyType.Default;
        }

        public override string ToString()
        {
            return $"RunbookRetentionPolicy:Default";
        }
    }

    public class CountBasedRunbookRetentionPolicy : RunbookRetentionPolicy
    {
        public CountBasedRunbookRetentionPolicy(int quantityToKeep, RunbookRetentionUnit unit)
        {
            // Zero and negative quantities are rejected: a quantity of 0 with Days throws
            // DomainException, while a quantity of 1 is accepted.
            if (quantityToKeep < 1)
                throw new Exceptions.DomainException("Please provide a quantity greater than 0.");

            Unit = unit;
            QuantityToKeep = quantityToKeep;
        }

        public override RunbookRetentionPolicyType Type => RunbookRetentionPolicyType.Count;
        [OclDefaultEnumValue(RunbookRetentionUnit.Items)]
        public RunbookRetentionUnit Unit { get; init; }
        public int QuantityToKeep { get; init; }

        public override int GetHashCode()
        {
            // Hashes the same three values that Equals compares, so two policies of 5 Items hash
            // alike, while 5 Days differs by Unit.
            return HashCode.Combine(Type.GetHashCode(), QuantityToKeep.GetHashCode(), Unit.GetHashCode());
        }

        protected override bool Equals(RunbookRetentionPolicy other)
        {
            if (other.Type != RunbookRetentionPolicyType.Count) return false;
            // The pattern check gives typed access to QuantityToKeep and Unit. A policy that
            // reports Count but is of another class counts as unequal.
            if (other is not CountBasedRunbookRetentionPolicy policy) return false;

            return policy.QuantityToKeep == QuantityToKeep && policy.Unit == Unit;
        }

        public override string ToString()
        {
            return $"RunbookRetentionPolicy:Keep Last {QuantityToKeep} {GetUnitText()}";
        }

        string GetUnitText()
        {
            // Days selects "day" and any other unit, Items included, selects "run". QuantityToKeep
            // is passed to Plural for inflection.
            return (Unit == RunbookRetentionUnit.Days ? "day" : "run").Plural(QuantityToKeep);
        }
    }

    public class RunbookRetentionPolicyJsonConverter : InheritedClassConverter<RunbookRetentionPolicy, RunbookRetentionPolicyType>
    {
        /// <summary>
        /// A new dictionary is built on every access, mapping each of the three Type values to its
        /// class, which the base converter matches against the property named below.
        /// </summary>
        protected override IDictionary<RunbookRetentionPolicyType, Type> DerivedTypeMappings =>
            new Dictionary<RunbookRetentionPolicyType, Type>
            {
                { RunbookRetentionPolicyType.Default, typeof(DefaultRunbookRetentionPolicy) },
                { RunbookRetentionPolicyType.Forever, typeof(ForeverRunbookRetentionPolicy) },
                { RunbookRetentionPolicyType.Count, typeof(CountBasedRunbookRetentionPolicy) }
            };

        protected override string TypeDesignatingPropertyName => "Type";
    }
}
