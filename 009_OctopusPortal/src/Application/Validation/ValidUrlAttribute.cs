/*
 * Accepts a value when, wrapped in the optional Prefix and Suffix, it parses as an absolute URI;
 * null and empty values count as valid.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Application.Validation
{
    public class ValidUrlAttribute : ValidationAttribute
    {
        public string Prefix { get; set; }
        public string Suffix { get; set; }

        public override bool IsValid(object value)
        {
            var stringValue = (value ?? string.Empty).ToString();
            if (stringValue.Length == 0) return true; // Blank is valid (use Required for blank checking)

            Uri url;
            // A null Prefix or Suffix concatenates as empty text.
            return Uri.TryCreate(Prefix + stringValue + Suffix, UriKind.Absolute, out url);
        }
    }
}
