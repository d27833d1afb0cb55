/*
 * Reads the package selection mode from a package reference's properties, with matching overloads
 * for PackageReference and PackageReferenceResource. A null reference, null properties or a
 * missing key all give Immediate. Otherwise only the exact lowercase strings immediate and
 * deferred are recognised.
 */
using Octopus.Core.Model.Packages;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using System;
using Octopus.Variables.Special;

namespace Octopus.Core.Extensions
{
    public static class PackageReferenceExtensionMethods
    {
        public static PackageSelectionMode GetSelectionMode(this PackageReference packageReference)
        {
            // The null-conditional access sends a null packageReference into this default branch
            // instead of throwing.
            if ((packageReference?.Properties == null) || !packageReference.Properties.TryGetValue(SpecialVariables.Action.Package.PackageSelectionMode, out var value))
            {
                return PackageSelectionMode.Immediate;
            }

            // string.Equals with two strings compares them ordinally and case-sensitively, so a
            // stored value such as Deferred matches neither branch.
            if (string.Equals(value, "immediate"))
            {
                return PackageSelectionMode.Immediate;
            }

            if (string.Equals(value, "deferred"))
            {
                return PackageSelectionMode.Deferred;
            }

            // Any other stored value is rejected, and the message includes that value.
            throw new InvalidOperationException("Could not determine package selection mode: " + value);
        }
        /// <summary>
        /// Follows the same rules as the overload above, read from the resource type's Properties.
        /// </summary>
        public static PackageSelectionMode GetSelectionMode(this PackageReferenceResource packageReference)
        {
            if ((packageReference?.Properties == null) || !packageReference.Properties.TryGetValue(SpecialVariables.Action.Package.PackageSelectionMode, out var value))
            {
                return PackageSelectionMode.Immediate;
            }

            if (string.Equals(value, "immediate"))
            {
                return PackageSelectionMode.Immediate;
            }

            if (string.Equals(value, "deferred"))
            {
                return PackageSelectionMode.Deferred;
            }

            throw new InvalidOperationException("Could not determine package selection mode: " + value);
        }
    }
}
