/*
 * Wraps a string with a flag that marks it sensitive and gives the pair value semantics. Two
 * instances are equal when both the text and the flag match, the hash code mixes the same two
 * parts, and == and != go through that equality. A null input becomes an empty string, so Value is
 * never null for instances built here. Explicit conversions move between this type, string and
 * DateTime, and Clone copies both parts into a new instance.
 */
using System;
using Octopus.Core.Resources;

namespace Octopus.Core.Model
{
    public class PropertyValue : IEquatable<PropertyValue>
    {
        readonly string value;
        readonly bool isSensitive;

        public PropertyValue(string value, bool isSensitive = false)
        {
            this.value = value ?? string.Empty;
            this.isSensitive = isSensitive;
        }

        public string Value {
            get { return value; }
        }

        public bool IsSensitive {
            get { return isSensitive; }
        }

        /// <summary>
        /// False for both null and empty input, because the constructor stores null as an empty
        /// string.
        /// </summary>
        public bool HasValue
        {
            get {
                return !String.IsNullOrEmpty(Value);
            }
        }

        public bool Equals(PropertyValue other)
        {
            if (ReferenceEquals(other, null))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            if (string.Equals(value, other.value))
                return isSensitive.Equals(other.isSensitive);

            return false;
        }

        public override bool Equals(object obj)
        {
            if(ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Requires identical runtime types, so a subclass instance never equals a base
            // instance even when the text and flag match.
            if (obj.GetType() !=GetType())
                return false;

            return Equals((PropertyValue) obj);
        }

        public override int GetHashCode()
        {
            return ((value != null ? value.GetHashCode() : 0) * 397) ^ isSensitive.GetHashCode();
        }

        /// <summary>
        /// The static object.Equals handles null on either side before it calls the overridden
        /// Equals, so two nulls compare equal and a null never equals an instance.
        /// </summary>
        public static bool operator ==(PropertyValue left, PropertyValue right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PropertyValue left, PropertyValue right)
        {
            return !Equals(left, right);
        }

        public static explicit operator string(PropertyValue v)
        {
            // A null wrapper converts to a null string, unlike a wrapper built from null, which
            // yields an empty string.
            return v == null ? null : v.value;
        }

        public static explicit operator PropertyValue(string v)
        {
            return new PropertyValue(v);
        }

        public static explicit operator PropertyValue(DateTime v)
        {
            // DateTime.ToString() uses the current culture, so the stored text depends on the
            // machine's culture settings; sensitivity is false.
            return new PropertyValue(v.ToString());
        }

        public override string ToString()
        {
            return value;
        }

        public PropertyValue Clone()
        {
            return new PropertyValue(this.value, this.isSensitive);
        }
    }
}
