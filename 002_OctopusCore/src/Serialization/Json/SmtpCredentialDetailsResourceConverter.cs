/*
 * Reads the CredentialType property of SMTP credential JSON to choose one of three concrete
 * resource classes. It supplies the base converter with the type map, the name of the designating
 * property, and a default type of username and password.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Core.Resources.SmtpConfiguration;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Serialization.Json;

public class SmtpCredentialDetailsResourceConverter : InheritedClassConverter<SmtpCredentialDetailsResource, SmtpCredentialType>
{
    private static readonly IDictionary<SmtpCredentialType, Type> SmtpCredentialTypeMappings = new Dictionary<SmtpCredentialType, Type>
    {
        { SmtpCredentialType.UsernamePassword, typeof(UsernamePasswordSmtpConfigurationResource) },
        { SmtpCredentialType.GoogleOAuth, typeof(GoogleSmtpConfigurationResource) },
        { SmtpCredentialType.AzureOAuth, typeof(AzureSmtpConfigurationResource) }
    };

    private static readonly Type defaultType = typeof(UsernamePasswordSmtpConfigurationResource);

    protected override IDictionary<SmtpCredentialType, Type> DerivedTypeMappings => SmtpCredentialTypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(SmtpCredentialDetailsResource.CredentialType);
    protected override Type DefaultType { get; } = defaultType;

    protected override TypeInfo GetTypeInfoFromDerivedType(string derivedType)
    {
        // The raw string is wrapped in SmtpCredentialType, so the lookup relies on that type's
        // equality.
        var derivedSmtpCredentialType = new SmtpCredentialType(derivedType);
        if (!DerivedTypeMappings.ContainsKey(derivedSmtpCredentialType))
        {
            // An unknown value raises a plain Exception that names both the property and the
            // value.
            throw new Exception($"Unable to determine type to deserialize. {TypeDesignatingPropertyName} `{derivedType}` does not map to a known type");
        }

        return DerivedTypeMappings[derivedSmtpCredentialType].GetTypeInfo();
    }
}
