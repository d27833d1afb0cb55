/*
 * Holds the data shapes and small helpers that the legacy importer uses. A Document pairs a
 * RavenDB JSON body and an optional attachment with a DocumentReference, which records the source
 * id, a display name and a destination id assigned later. Two static tables map old Octopus- and
 * RedGate-prefixed variable names to values built by Tok from the new special-variable names. The
 * remaining helpers map unscoped values through Map, test strings for null, register a JSON
 * converter for Version and purge the temporary source store's directory.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;
using Raven.Abstractions.Data;
using Raven.Client;
using Raven.Imports.Newtonsoft.Json.Converters;
using Raven.Json.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        public class Document
        {
            /// <summary>
            /// Fixed at construction, so a document cannot be moved to another reference; only Body
            /// and Attachment can be replaced.
            /// </summary>
            private readonly DocumentReference reference;

            public Document(DocumentReference reference, RavenJObject body)
            {
                Body = body;
                this.reference = reference;
            }

            public DocumentReference Reference
            {
                get { return reference; }
            }

            public RavenJObject Body { get; set; }
            /// <summary>
            /// Each read wraps the current Body in a new DynamicJsonObject, so it reflects any
            /// later reassignment of Body rather than a cached wrapper.
            /// </summary>
            public dynamic BodyDynamic { get { return new Raven.Abstractions.Linq.DynamicJsonObject(Body); } }
            public Attachment Attachment { get; set; }
        }

        public class DocumentReference
        {
            private readonly string sourceId;
            private readonly string name;

            public DocumentReference(string sourceId, string name)
            {
                this.sourceId = sourceId;
                this.name = name;
            }

            /// <summary>
            /// Builds a reference for a body that was loaded through the session, taking the source
            /// id from that session for this body object.
            /// </summary>
            public DocumentReference(IDocumentSession session, RavenJObject body)
            {
                sourceId = session.Advanced.GetDocumentId((object)body);
                // The name falls back from "Name" to "Title" to the source id. For example, a body
                // with only Title "Dev" is named "Dev", and a body with neither field is named by
                // its id.
                name = body.ContainsKey("Name") ? body.Value<string>("Name") :
                    body.ContainsKey("Title") ? body.Value<string>("Title") : sourceId;
            }

            public string SourceId
            {
                get { return sourceId; }
            }

            public string Name
            {
                get { return name; }
            }

            /// <summary>
            /// Neither constructor sets this, so it stays null until the import assigns the id the
            /// document receives at the destination.
            /// </summary>
            public string DestinationId { get; set; }
        }

        /// <summary>
        /// Each entry declares an old variable name whose value is the Tok form of a current
        /// special variable. The PackageNameAndVersion entry joins the id and version values with a
        /// dot.
        /// </summary>
        static readonly IEnumerable<VariableDeclaration> LegacyConversionVariables = new[]
        {
            new VariableDeclaration("OctopusEnvironmentName", Tok(SpecialVariables.Environment.Name)),
            new VariableDeclaration("OctopusMachineName", Tok(SpecialVariables.Machine.Name)),
            new VariableDeclaration("OctopusReleaseNumber", Tok(SpecialVariables.Release.Number)),
            new VariableDeclaration("OctopusPackageName", Tok(SpecialVariables.Action.Package.NuGetPackageId)),
            new VariableDeclaration("OctopusPackageVersion", Tok(SpecialVariables.Action.Package.NuGetPackageVersion)),
            new VariableDeclaration("OctopusPackageNameAndVersion", Tok(SpecialVariables.Action.Package.NuGetPackageId) + "." + Tok(SpecialVariables.Action.Package.NuGetPackageVersion)),
            new VariableDeclaration("OctopusProjectName", Tok(SpecialVariables.Project.Name)),
            new VariableDeclaration("OctopusTaskId", Tok(SpecialVariables.ServerTask.Id)),
            new VariableDeclaration("OctopusProjectWebLink", Tok(SpecialVariables.Web.ProjectLink)),
            new VariableDeclaration("OctopusReleaseWebLink", Tok(SpecialVariables.Web.ReleaseLink)),
            new VariableDeclaration("OctopusWebSiteName", Tok(SpecialVariables.Action.Package.UpdateIisWebsiteName)),
            new VariableDeclaration("OctopusDeploymentWebLink", Tok(SpecialVariables.Web.DeploymentLink)),
        };

        /// <summary>
        /// Mirrors the legacy table entry for entry, using the RedGate prefix on every name.
        /// </summary>
        static readonly IEnumerable<VariableDeclaration> RedGateConversionVariables = new[]
        {
            new VariableDeclaration("RedGateEnvironmentName", Tok(SpecialVariables.Environment.Name)),
            new VariableDeclaration("RedGateMachineName", Tok(SpecialVariables.Machine.Name)),
            new VariableDeclaration("RedGateReleaseNumber", Tok(SpecialVariables.Release.Number)),
            new VariableDeclaration("RedGatePackageName", Tok(SpecialVariables.Action.Package.NuGetPackageId)),
            new VariableDeclaration("RedGatePackageVersion", Tok(SpecialVariables.Action.Package.NuGetPackageVersion)),
            new VariableDeclaration("RedGatePackageNameAndVersion", Tok(SpecialVariables.Action.Package.NuGetPackageId) + "." + Tok(SpecialVariables.Action.Package.NuGetPackageVersion)),
            new VariableDeclaration("RedGateProjectName", Tok(SpecialVariables.Project.Name)),
            new VariableDeclaration("RedGateTaskId", Tok(SpecialVariables.ServerTask.Id)),
            new VariableDeclaration("RedGateProjectWebLink", Tok(SpecialVariables.Web.ProjectLink)),
            new VariableDeclaration("RedGateReleaseWebLink", Tok(SpecialVariables.Web.ReleaseLink)),
            new VariableDeclaration("RedGateWebSiteName", Tok(SpecialVariables.Action.Package.UpdateIisWebsiteName)),
            new VariableDeclaration("RedGateDeploymentWebLink", Tok(SpecialVariables.Web.DeploymentLink))
        };

        /// <summary>
        /// Passes null as Map's second argument; MapUnscopedValue below does exactly the same.
        /// </summary>
        string MapUnscoped(string e)
        {
            return Map(e, null);
        }

        /// <summary>
        /// Only null fails this test; an empty string counts as present, and HasValue behaves
        /// identically.
        /// </summary>
        static bool IsNotNull(string e)
        {
            return e != null;
        }

        string MapUnscopedValue(string e)
        {
            return Map(e, null);
        }

        static bool HasValue(string e)
        {
            return e != null;
        }

        static void SetJsonSettings(Raven.Imports.Newtonsoft.Json.JsonSerializer serializer)
        {
			// Registers VersionConverter so that System.Version values are read and written as
			// JSON strings.
			serializer.Converters.Add(new VersionConverter());
        }

        void PurgeTemporarySourceStore()
        {
			// Clears the temporary store's data directory, passing the TryThreeTimesIgnoreFailure
			// deletion option to the file system helper.
			fileSystem.PurgeDirectory(sourceStore.DataDirectory, DeletionOptions.TryThreeTimesIgnoreFailure);
        }
    }
}
