// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// Names of variables that are built from another variable's name.
    /// </summary>
    public static partial class KnownVariables
    {
        public static partial class Certificate
        {
            /// <summary>The base64 private key of the certificate variable named <paramref name="variableName"/>.</summary>
            public static string PrivateKey(string variableName) => variableName + ".PrivateKey";

            /// <summary>The PEM private key of the certificate variable named <paramref name="variableName"/>.</summary>
            public static string PrivateKeyPem(string variableName) => variableName + ".PrivateKeyPem";
        }
    }
}
