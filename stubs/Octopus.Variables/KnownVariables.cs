// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using Octopus.Variables.Special;

namespace Octopus.Variables
{
    /// <summary>
    /// Names of well-known variables, as plain strings. A name that <see cref="SpecialVariables"/> already
    /// holds is taken from there; the rest are built from another variable's name.
    /// </summary>
    public static partial class KnownVariables
    {
        public static readonly string UseRawScript = SpecialVariables.UseRawScript;

        public static partial class Action
        {
            public static readonly string EnabledFeatures = SpecialVariables.Action.EnabledFeatures;
            public static readonly string UseBundledTooling = "Octopus.Action.UseBundledTooling";

            public static partial class Container
            {
                public static readonly string Dockerfile = SpecialVariables.Action.Container.Dockerfile;
                public static readonly string Feed = SpecialVariables.Action.Container.Feed;
                public static readonly string GitUrl = SpecialVariables.Action.Container.GitUrl;
                public static readonly string Image = SpecialVariables.Action.Container.Image;
            }

            public static partial class Packages
            {
                /// <summary>
                /// The variable of one package reference: the step's own (unnamed) package has its
                /// variables at "Octopus.Action.Package.X", a named one at "Octopus.Action.Package[name].X".
                /// </summary>
                static string ForPackage(string packageReferenceName, string member)
                    => string.IsNullOrEmpty(packageReferenceName)
                        ? SpecialVariables.Action.Packages.PackageCollection + "." + member
                        : SpecialVariables.Action.Packages.PackageCollection + "[" + packageReferenceName + "]." + member;

                public static string FeedIdForPackage(string packageReferenceName = "") => ForPackage(packageReferenceName, "FeedId");
                public static string ImageForPackage(string packageReferenceName = "") => ForPackage(packageReferenceName, "Image");
                public static string RegistryForPackage(string packageReferenceName = "") => ForPackage(packageReferenceName, "Registry");
                public static string FeedUserNameForPackage(string packageReferenceName = "") => ForPackage(packageReferenceName, "FeedUsername");
                public static string FeedPasswordForPackage(string packageReferenceName = "") => ForPackage(packageReferenceName, "FeedPassword");
            }

            public static partial class Script
            {
                public static readonly string ScriptBody = SpecialVariables.Action.Script.ScriptBody;
                public static readonly string ScriptFileName = SpecialVariables.Action.Script.ScriptFileName;
                public static readonly string ScriptSource = SpecialVariables.Action.Script.ScriptSource;
                public static readonly string Syntax = SpecialVariables.Action.Script.Syntax;
                public static readonly string ScriptParameters = "Octopus.Action.Script.ScriptParameters";

                /// <summary>The body of the script written in <paramref name="syntax"/>, for steps that carry one script per syntax.</summary>
                public static string ScriptBodyBySyntax(ScriptSyntax syntax) => ScriptBody + "[" + syntax + "]";
            }

            public static partial class SubstituteInFiles
            {
                public static readonly string Targets = "Octopus.Action.SubstituteInFiles.TargetFiles";
                public static readonly string EnableNoMatchWarning = "Octopus.Action.SubstituteInFiles.EnableNoMatchWarning";
            }
        }

        public static partial class Deployment
        {
            public static readonly string Id = SpecialVariables.Deployment.Id;

            public static partial class Tenant
            {
                public static readonly string Id = SpecialVariables.Deployment.Tenant.Id;
            }
        }

        public static partial class Environment
        {
            public static readonly string Id = SpecialVariables.Environment.Id;
        }

        public static partial class WorkerPool
        {
            public static readonly string Id = SpecialVariables.WorkerPool.Id;
        }

        public static partial class Certificate
        {
            /// <summary>The base64 private key of the certificate variable named <paramref name="variableName"/>.</summary>
            public static string PrivateKey(string variableName) => variableName + ".PrivateKey";

            /// <summary>The PEM private key of the certificate variable named <paramref name="variableName"/>.</summary>
            public static string PrivateKeyPem(string variableName) => variableName + ".PrivateKeyPem";
        }
    }
}
