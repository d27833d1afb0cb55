using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace Octopus.Core.Model
{
    // These are Strings, not an Enum, since new editions may be added at any time, and we want
    // to avoid the need for users to upgrade their Calvador when a new edition is added.
    public class PowerShellEdition : TinyType<string>
    {
        const string DesktopValue = "Desktop";
        const string CoreValue = "Core";

        public static readonly PowerShellEdition Desktop = new(DesktopValue);
        public static readonly PowerShellEdition Core = new(CoreValue);

        public static PowerShellEdition Default => Desktop;

        PowerShellEdition(string value) : base(value)
        {
        }
        
        /// <summary>
        /// Only the exact, case-sensitive strings "Desktop" and "Core" parse; anything else,
        /// including null, throws FormatException.
        /// </summary>
        public static PowerShellEdition Parse(string s, IFormatProvider provider)
        {
            if (!TryParse(s, provider, out var result) || result == null)
            {
                throw new FormatException(
                    $"Cannot parse '{s}' to '{nameof(PowerShellEdition)}'. Valid values are '{DesktopValue}' or '{CoreValue}'.");
            }

            return result;
        }

        /// <summary>
        /// The provider is ignored, and a null input falls through to the failure case.
        /// </summary>
        static bool TryParse([NotNullWhen(true)] string? s, IFormatProvider? provider, out PowerShellEdition? result)
        {
            (bool success, PowerShellEdition? result) tuple = s switch
            {
                DesktopValue => (true, Desktop),
                CoreValue => (true, Core),
                _ => (false, null)
            };

            var success = tuple.success;
            result = tuple.result;

            return success;
        }
        
        /// <summary>
        /// Returns the raw edition string so it round-trips through Parse.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }
}
