/*
 * Lists certificate import variable names: the certificate variable, store name and store location
 * from constants, and private key exportability and store user as string literals.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredImportCertificateVariables
{
    public static string[] ImportCertificateVariablesToIgnore =
    {
        SpecialVariables.Action.Certificate.CertificateVariable,
        SpecialVariables.Action.Certificate.StoreName,
        SpecialVariables.Action.Certificate.StoreLocation,
        "Octopus.Action.Certificate.PrivateKeyExportable",
        "Octopus.Action.Certificate.StoreUser",
    };
}
