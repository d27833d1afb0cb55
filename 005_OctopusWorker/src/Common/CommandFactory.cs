/*
 * Serves as a base for classes that build command scripts. The constructor reads the "Calamari"
 * version from the bundled package store. When a custom package directory is in use, it also
 * records up to two versions to keep, joined by "|". Subclasses read embedded script text with
 * LoadScript and join precondition fragments into that text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Octopus.Worker.Common
{
    public class CommandFactory
    {
        public const string WindowsNewLine = "\r\n";
        public const string UnixNewLine = "\n";
        public readonly List<ITargetPreconditionCheck> NoPreconditionChecks = new List<ITargetPreconditionCheck>();

        protected string CalamariVersion { get; }
        protected bool UsesCustomPackageDirectory { get; }
        /// <summary>
        /// This stays empty without a custom directory; versions 2.1 and 2.0 would give "2.1|2.0".
        /// </summary>
        protected string CalamariVersionsToKeep { get; } = string.Empty;

        public CommandFactory(IBundledPackageStore bundledPackageStore)
        {
            CalamariVersion = bundledPackageStore.GetVersion("Calamari");
            UsesCustomPackageDirectory = bundledPackageStore.UsesCustomPackageDirectory;
            if (UsesCustomPackageDirectory)
                CalamariVersionsToKeep = string.Join("|", bundledPackageStore.GetVersionsToKeep("Calamari", 2));
        }

        protected string LoadScript(string fileName)
        {
            // GetType() resolves to the subclass, so its namespace and assembly decide where the
            // resource is found. A missing resource gives a null stream, and StreamReader throws
            // ArgumentNullException on it.
            var fullResourcePath = GetType().Namespace + ".Scripts." + fileName;
            using (var manifestResourceStream = GetType().Assembly.GetManifestResourceStream(fullResourcePath))
            using (var reader = new StreamReader(manifestResourceStream))
            {
                return reader.ReadToEnd();
            }
        }

        protected string ConvertPreconditionsToScriptFragment(IEnumerable<ITargetPreconditionCheck> preconditionChecks, string newLine)
        {
            // Each fragment is followed by newLine: "a" and "b" with "\n" give "a\nb\n". An empty
            // list gives "" and a null list gives null.
            return preconditionChecks?.Select(x => x.ScriptFragment).Aggregate(string.Empty, (result, script) => result + script + newLine);
        }
    }
}
