/*
 * Base for factories that build scripts. It captures whether a custom package directory is in use
 * and, when one is, the Calamari versions to keep. It also loads embedded scripts relative to a
 * type and joins precondition fragments into script text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class CommandFactory
    {
        public const string WindowsNewLine = "\r\n";
        public const string UnixNewLine = "\n";
        protected bool UsesCustomPackageDirectory { get; }

        public CommandFactory(IBundledPackageStore bundledPackageStore)
        {
            UsesCustomPackageDirectory = bundledPackageStore.UsesCustomPackageDirectory;
            if (UsesCustomPackageDirectory)
            {
                // The versions are joined with '|'; for example, 1.2.3 and 1.2.2 give
                // "1.2.3|1.2.2". Without a custom directory the property stays empty.
                CalamariVersionsToKeep = string.Join("|", bundledPackageStore.GetVersionsToKeep(BundledPackage.Calamari, 2));
            }
        }

        protected string CalamariVersionsToKeep { get; } = string.Empty;

        protected string LoadScript(string fileName)
        {
            // Resolves against the runtime type, so a derived factory looks its scripts up under
            // its own namespace.
            return LoadScript(GetType(), fileName);
        }

        protected string LoadScript(Type parentLocation, string fileName)
        {
            try
            {
                return parentLocation.Read($".Scripts.{fileName}");
            }
            catch (ArgumentNullException ane)
            {
                throw new ArgumentNullException($"This is most likely because the script {parentLocation.Namespace}.Scripts.{fileName} does not exist", ane);
            }
        }

        public readonly List<ITargetPreconditionCheck> NoPreconditionChecks= new List<ITargetPreconditionCheck>();

        protected string ConvertPreconditionsToScriptFragment(IEnumerable<ITargetPreconditionCheck> preconditionChecks, string newLine)
        {
            // A null sequence stays null, while an empty sequence yields an empty string.
            if (preconditionChecks == null)
                return null;

            // Each fragment is followed by newLine; for example, "a" and "b" with UnixNewLine give
            // "a\nb\n".
            return preconditionChecks
                .Select(x => x.ScriptFragment)
                .Aggregate(string.Empty, (result, script) => result + script + newLine);
        }
    }
}
