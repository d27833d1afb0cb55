/*
 * Wraps a non-null JSON object of step package inputs and offers path lookups, deep cloning and
 * value equality. Equality and hashing both use the compact, unindented JSON text, so two inputs
 * are equal only when that text matches exactly, including property order.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model.Cloning;

namespace Octopus.Core.Model.Projects
{
    public class StepPackageInputs : IDeepCloneable<StepPackageInputs>, IEquatable<StepPackageInputs>
    {
        readonly JObject innerValue;

        public StepPackageInputs(JObject value)
        {
            // Rejects null with a DomainException, so innerValue is never null in the rest of the
            // class.
            innerValue = value ?? throw new DomainException("The input value must not be null.");
        }

        /// <summary>
        /// The raw JSON value (see also <see cref="JsonConverter"/>.
        /// </summary>
        public object Value => innerValue;

        public StepPackageInputs DeepClone()
        {
            return new StepPackageInputs((JObject) innerValue.DeepClone());
        }

        public string GetValueAt(string path)
        {
            // Runs a JSONPath query through SelectToken and converts the match to a string;
            // GetTokenAt returns the raw token instead.
            return innerValue.SelectToken(path).Value<string>();
        }

        public JToken GetTokenAt(string path)
        {
            return innerValue.SelectToken(path);
        }

        public override string ToString()
        {
            return innerValue.ToString(Formatting.None);
        }

        /// <summary>
        /// Compares compact JSON text, so {"a":1,"b":2} and {"b":2,"a":1} are not equal.
        /// </summary>
        public virtual bool Equals(StepPackageInputs other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return innerValue.ToString(Formatting.None) == other.innerValue.ToString(Formatting.None);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StepPackageInputs);
        }

        public override int GetHashCode()
        {
            return innerValue.ToString(Formatting.None).GetHashCode();
        }
    }
}
