/*
 * An immutable pair of a machine's address and its certificate thumbprint, with value equality
 * over both. WithSuffix resolves a relative path against the address using standard Uri rules and
 * keeps the same thumbprint. A base ending in "/agent/" plus "files" gives ".../agent/files",
 * while a base without the trailing slash has its last segment replaced.
 */
using System;

namespace Octopus.Core.Model
{
    public class MachineEndpoint
    {
        readonly Uri uri;
        readonly string thumbprint;

        public MachineEndpoint(Uri uri, string thumbprint)
        {
            this.uri = uri;
            this.thumbprint = thumbprint;
        }

        public string Thumbprint
        {
            get { return thumbprint; }
        }

        public Uri Uri
        {
            get { return uri; }
        }

        public MachineEndpoint WithSuffix(string suffix)
        {
            return new MachineEndpoint(new Uri(uri, suffix), thumbprint);
        }

        public override string ToString()
        {
            return Uri.ToString();
        }

        /// <summary>
        /// The thumbprint comparison is ordinal and case-sensitive, and the addresses are compared
        /// with Uri.Equals.
        /// </summary>
        protected bool Equals(MachineEndpoint other)
        {
            return string.Equals(thumbprint, other.thumbprint) && Equals(uri, other.uri);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Compares the type to typeof(MachineEndpoint), so an object of a derived type only
            // ever equals itself.
            if (obj.GetType() != typeof(MachineEndpoint)) return false;
            return Equals((MachineEndpoint)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((thumbprint != null ? thumbprint.GetHashCode() : 0) * 397) ^ (uri != null ? uri.GetHashCode() : 0);
            }
        }
    }
}
