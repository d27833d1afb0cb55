// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Octopus.Variables.Special
{
    /// <summary>
    /// The name-building and name-reading methods. An action variable "Octopus.Action.X" is indexed
    /// by an action's name as "Octopus.Action[Name].X"; an output variable is
    /// "Octopus.Action[Name].Output.X", or "Octopus.Action[Name].Output[Machine].X" per machine; a
    /// step variable "Octopus.Step.X" becomes "Octopus.Step[Name].X".
    /// </summary>
    public static partial class SpecialVariables
    {
        const string ActionPrefix = "Octopus.Action.";
        const string IndexedActionPrefix = "Octopus.Action[";
        const string StepPrefix = "Octopus.Step.";
        const string ProcessTemplateStepPrefix = "Octopus.ProcessTemplate";

        static readonly Regex IndexedActionVariable = new(@"^Octopus\.Action\[(?<action>[^\]]*)\]\.(?<rest>.+)$", RegexOptions.Compiled);
        static readonly Regex IndexedOutputVariable = new(@"^Octopus\.Action\[(?<action>[^\]]*)\]\.Output(\[(?<machine>[^\]]*)\])?\.(?<name>.+)$", RegexOptions.Compiled);

        public static bool IsActionVariable(string variableName)
            => variableName.StartsWith(ActionPrefix, StringComparison.OrdinalIgnoreCase);

        public static bool IsActionOutputVariable(string variableName)
            => variableName.StartsWith(Action.Output.Prefix.Name + ".", StringComparison.OrdinalIgnoreCase)
               || variableName.StartsWith(Action.Output.Prefix.Name + "[", StringComparison.OrdinalIgnoreCase);

        public static bool IsStepVariable(string variableName)
            => variableName.StartsWith(StepPrefix, StringComparison.OrdinalIgnoreCase);

        public static bool IsIndexedActionVariable(string variableName)
            => IndexedActionVariable.IsMatch(variableName);

        public static bool IsIndexedActionVariable(string variableName, string actionName)
            => variableName.StartsWith(IndexedActionPrefix + actionName + "].", StringComparison.OrdinalIgnoreCase);

        public static bool IsOutputVariable(string variableName)
            => IndexedOutputVariable.IsMatch(variableName);

        public static bool IsMachineIndexedOutputVariableForGivenActionAndVariable(string variableName, string actionName, string outputVariableName)
        {
            var match = IndexedOutputVariable.Match(variableName);
            return match.Success
                   && match.Groups["machine"].Success
                   && string.Equals(match.Groups["action"].Value, actionName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(match.Groups["name"].Value, outputVariableName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsLibraryScriptModule(string variableName)
            => variableName.StartsWith(Script.ModulePrefix, StringComparison.OrdinalIgnoreCase);

        public static bool IsLibraryScriptModuleLanguage(string variableName)
            => variableName.StartsWith(Script.ModuleLanguagePrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>The action name inside "Octopus.Action[...]", or null for a name not indexed by action.</summary>
        public static string? GetActionVariableIndex(string variableName)
        {
            var match = IndexedActionVariable.Match(variableName);
            return match.Success ? match.Groups["action"].Value : null;
        }

        /// <summary>The machine inside "Octopus.Action[a].Output[...]", or null when the output is not per machine.</summary>
        public static string? GetOutputVariableMachineIndex(string variableName)
        {
            var match = IndexedOutputVariable.Match(variableName);
            return match.Success && match.Groups["machine"].Success ? match.Groups["machine"].Value : null;
        }

        /// <summary>The output variable's own name, after "Output." or "Output[machine].".</summary>
        public static string? GetOutputVariableName(string variableName)
        {
            var match = IndexedOutputVariable.Match(variableName);
            return match.Success ? match.Groups["name"].Value : null;
        }

        /// <summary>"Octopus.Action[Name].X" back to "Octopus.Action.X"; other names come back unchanged.</summary>
        public static string GetUnindexedActionVariable(string variableName)
        {
            var match = IndexedActionVariable.Match(variableName);
            return match.Success ? ActionPrefix + match.Groups["rest"].Value : variableName;
        }

        public static string IndexActionVariableByKey(string variableName, string actionName)
            => IndexedActionPrefix + actionName + "]." + Unprefixed(variableName, ActionPrefix, Action.Output.Prefix.Name);

        public static string IndexStepVariableByKey(string variableName, string stepName)
            => "Octopus.Step[" + stepName + "]." + Unprefixed(variableName, StepPrefix, null);

        public static string GetIndexedActionOutputVariable(string actionName, string variableName)
            => IndexedActionPrefix + actionName + "].Output." + variableName;

        public static string GetMachineIndexedActionOutputVariableName(string actionName, string machineName, string variableName)
            => IndexedActionPrefix + actionName + "].Output[" + machineName + "]." + variableName;

        /// <summary>An action variable of a process template's step, keyed by the template's step name.</summary>
        public static string IndexProcessTemplateActionVariableByKey(string variableName, string stepName)
            => ProcessTemplateStepPrefix + ".Step[" + stepName + "]." + Unprefixed(variableName, ActionPrefix, Action.Output.Prefix.Name);

        /// <summary>An action variable of a process template's step, keyed by the consuming action's name and the template's step name.</summary>
        public static string IndexProcessTemplateActionVariableByStepNameAndKey(string variableName, string consumingActionName, string stepName)
            => ProcessTemplateStepPrefix + "[" + consumingActionName + "].Step[" + stepName + "]." + Unprefixed(variableName, ActionPrefix, Action.Output.Prefix.Name);

        /// <summary>"Octopus.Action[a].X" indexed again by the template's step name; null for a name not indexed by action.</summary>
        public static string? ReindexIndexedActionVariableByProcessTemplateStepName(string indexedVariableName, string stepName)
        {
            var match = IndexedActionVariable.Match(indexedVariableName);
            return match.Success ? ProcessTemplateStepPrefix + ".Step[" + stepName + "]." + match.Groups["rest"].Value : null;
        }

        /// <summary>"Octopus.Action[a].X" indexed again by the consuming action and the template's step name; null for a name not indexed by action.</summary>
        public static string? ReindexIndexedActionVariableByProcessTemplateUsageAndStepNames(string indexedVariableName, string consumingActionName, string stepName)
        {
            var match = IndexedActionVariable.Match(indexedVariableName);
            return match.Success ? ProcessTemplateStepPrefix + "[" + consumingActionName + "].Step[" + stepName + "]." + match.Groups["rest"].Value : null;
        }

        /// <summary>
        /// A variable listed under a step kind that names its action type (ActionTypeName and the
        /// like) applies to those action types only; every other variable applies to all.
        /// </summary>
        public static bool AppliesToActionType(string actionType, string variableName)
        {
            if (!ActionTypesByVariable.Value.TryGetValue(variableName, out var actionTypes))
                return true;
            return actionTypes.Contains(actionType, StringComparer.OrdinalIgnoreCase);
        }

        static readonly Lazy<Dictionary<string, string[]>> ActionTypesByVariable = new(() =>
        {
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            void Visit(Type type, string[] inherited)
            {
                var own = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Where(f => f.IsLiteral && f.FieldType == typeof(string) && f.Name.Contains("ActionTypeName"))
                    .Select(f => (string)f.GetRawConstantValue()!)
                    .ToArray();
                var actionTypes = own.Length > 0 ? own : inherited;
                if (actionTypes.Length > 0)
                    foreach (var variable in SpecialVariableCollector.VariablesDeclaredIn(type))
                        result[variable.Name] = actionTypes;
                foreach (var nested in type.GetNestedTypes(BindingFlags.Public))
                    Visit(nested, actionTypes);
            }
            Visit(typeof(SpecialVariables), Array.Empty<string>());
            return result;
        });

        static string Unprefixed(string variableName, string prefix, string? alsoStrip)
        {
            if (alsoStrip != null && variableName.StartsWith(alsoStrip + "[", StringComparison.OrdinalIgnoreCase))
                return "Output" + variableName.Substring(alsoStrip.Length);
            return variableName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? variableName.Substring(prefix.Length) : variableName;
        }

        static string Indexed(string collection, object index, string member)
            => collection + "[" + Convert.ToString(index, CultureInfo.InvariantCulture) + "]." + member;

        public static partial class Account
        {
            public static partial class OpenIdConnect
            {
                public static string CustomClaim(string claimName) => "Octopus.Account.OpenIdConnect.CustomClaims[" + claimName + "]";
            }
        }

        public static partial class Action
        {
            public static partial class Git
            {
                const string Collection = "Octopus.Action.Git";
                public static string Url(string index) => Indexed(Collection, index, "Url");
                public static string BranchName(string index) => Indexed(Collection, index, "BranchName");
                public static string SubFolder(string index) => Indexed(Collection, index, "SubFolder");
                public static string Username(string index) => Indexed(Collection, index, "Username");
                public static string Password(string index) => Indexed(Collection, index, "Password");
            }

            public static partial class GitResources
            {
                public static string CommitHash(string gitResourceName) => Indexed(GitResourceCollection, gitResourceName, "CommitHash");
                public static string ExtractedPath(string gitResourceName) => Indexed(GitResourceCollection, gitResourceName, "ExtractedPath");
                public static string OriginalPath(string gitResourceName) => Indexed(GitResourceCollection, gitResourceName, "OriginalPath");
                public static string Prefix(string gitResourceName) => GitResourceCollection + "[" + gitResourceName + "]";
                public static string RepositoryUrl(string gitResourceName) => Indexed(GitResourceCollection, gitResourceName, "RepositoryUrl");
            }

            public static partial class Packages
            {
                public static string ExtractedPath(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "ExtractedPath");
                public static string FeedId(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "FeedId");
                public static string Image(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "Image");
                public static string OriginalPath(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "OriginalPath");
                public static string PackageId(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "PackageId");
                public static string PackageVersion(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "PackageVersion");
                public static string Prefix(string packageReferenceName) => PackageCollection + "[" + packageReferenceName + "]";
                public static string Purpose(string packageReferenceName) => Indexed(PackageCollection, packageReferenceName, "Purpose");
            }
        }

        public static partial class Environment
        {
            public static string MachinesInRole(string role) => "Octopus.Environment.MachinesInRole[" + role + "]";
        }

        public static partial class Release
        {
            /// <summary>Builds are numbered by position ("Octopus.Release.Builds[0].BuildNumber"); packages and commits are keyed by id.</summary>
            public static partial class BuildInformation
            {
                const string Builds = "Octopus.Release.Builds";
                const string Package = "Octopus.Release.Package";
                public static string BuildsPackages(int index) => Indexed(Builds, index, "Packages");
                public static string BuildEnvironment(int index) => Indexed(Builds, index, "BuildEnvironment");
                public static string BuildNumber(int index) => Indexed(Builds, index, "BuildNumber");
                public static string Branch(int index) => Indexed(Builds, index, "Branch");
                public static string VcsRoot(int index) => Indexed(Builds, index, "VcsRoot");
                public static string VcsType(int index) => Indexed(Builds, index, "VcsType");
                public static string VcsCommitUrl(int index) => Indexed(Builds, index, "VcsCommitUrl");
                public static string VcsCommitNumber(int index) => Indexed(Builds, index, "VcsCommitNumber");
                public static string BuildUrl(int index) => Indexed(Builds, index, "BuildUrl");
                public static string PackageId(string packageId) => Indexed(Package, packageId, "PackageId");
                public static string PackageVersion(string packageId) => Indexed(Package, packageId, "Version");
                public static string WorkItems(string packageId) => Indexed(Package, packageId, "WorkItems");
                public static string CommitId(string packageId, string commitId) => Indexed(Package, packageId, Indexed("Commits", commitId, "CommitId"));
                public static string CommitComment(string packageId, string commitId) => Indexed(Package, packageId, Indexed("Commits", commitId, "Comment"));
                public static string CommitLink(string packageId, string commitId) => Indexed(Package, packageId, Indexed("Commits", commitId, "LinkUrl"));
            }

            public static partial class CustomFields
            {
                public static string Field(string fieldName) => "Octopus.Release.CustomFields[" + fieldName + "]";
            }
        }

        public static partial class ServerTask
        {
            public static string Argument(string argumentName) => "Octopus.Task.Argument[" + argumentName + "]";
        }

        public static partial class TagSets
        {
            public static string Field(string ownerEntityName, string tagSetName) => "Octopus." + ownerEntityName + ".TagSets[" + tagSetName + "]";
        }

        public static partial class Version
        {
            public static partial class Channel
            {
                /// <summary>"Octopus.Version.Channel.LastMajor" for channel "Beta" is "Octopus.Version.Channel[Beta].LastMajor".</summary>
                public static string CreateChannelIndexedVariable(string variableName, string channelName)
                {
                    const string channelPrefix = "Octopus.Version.Channel.";
                    var member = variableName.StartsWith(channelPrefix, StringComparison.OrdinalIgnoreCase) ? variableName.Substring(channelPrefix.Length) : variableName;
                    return "Octopus.Version.Channel[" + channelName + "]." + member;
                }
            }
        }
    }
}
