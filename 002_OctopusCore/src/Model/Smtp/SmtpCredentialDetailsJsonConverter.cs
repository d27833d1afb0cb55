/*
 * Lets JSON handling of the abstract SmtpCredentialDetails pick a concrete class by reading its
 * Type property and looking up the name in the map below. The base InheritedClassConverter applies
 * the mapping, and DefaultType is set to the username/password class. The keys match
 * SmtpCredentialType's values, so a new credential kind needs an entry here.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.SmtpCredentials;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Smtp
{
    public class SmtpCredentialDetailsJsonConverter : InheritedClassConverter<SmtpCredentialDetails, string>
    {
        static readonly IDictionary<string, Type> SmtpCredentialTypeMappings = new Dictionary<string, Type>
        {
            {"UsernamePassword", typeof(UsernamePasswordSmtpCredentialDetails)},
            {"GoogleOAuth", typeof(GoogleOAuthSmtpCredentialDetails)},
            {"AzureOAuth", typeof(AzureOAuthSmtpCredentialDetails)}
        };

        private static readonly Type defaultType = typeof(UsernamePasswordSmtpCredentialDetails);

        protected override IDictionary<string, Type> DerivedTypeMappings => SmtpCredentialTypeMappings;

        protected override string TypeDesignatingPropertyName => nameof(SmtpCredentialDetails.Type);

        protected override Type DefaultType { get; } = defaultType;
    }
}
