/*
 * Lists Java variable names: the keystore variable, password, file name and alias from
 * SpecialVariables.Action.JavaKeystore, plus the literal Octopus.Action.JavaArchive.DeployExploded
 * flag.
 */
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredJavaVariables
{
    public static string[] JavaVariablesToIgnore =
    {
        SpecialVariables.Action.JavaKeystore.Variable,
        SpecialVariables.Action.JavaKeystore.Password,
        SpecialVariables.Action.JavaKeystore.KeystoreFilename,
        SpecialVariables.Action.JavaKeystore.KeystoreAlias,

        "Octopus.Action.JavaArchive.DeployExploded"
    };
}
