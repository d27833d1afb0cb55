/*
 * Converts one legacy environment document into a DeploymentEnvironment and then walks its
 * "Targets" array. Targets whose "$type" contains "SqlServer" become environment-scoped
 * connection-string variables in a shared "Databases" variable set, which is created on first
 * need. Any password is moved into a separate encrypted variable. Every other target becomes a
 * Machine with an https URI, a unique name and a role derived from that name. The sets
 * machineNamesInUse and machineRoles live outside this method, so names taken by earlier imports
 * affect the names chosen here.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Util;
using Raven.Abstractions.Linq;
using Raven.Client;
using Raven.Json.Linq;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        private sealed partial class bw
        {
            public void ImportEnvironment(Document doc, IDocumentSession session)
            {
                var newEnv = new DeploymentEnvironment(doc.BodyDynamic.Name, doc.BodyDynamic.Description)
                {
                    SortOrder = doc.BodyDynamic.SortOrder
                };

                bjt.StoreMappedDocument(session, newEnv, doc);

                // A missing "Targets" key, or one that is not an array, leaves the environment
                // with no machines or database variables.
                if (doc.Body.TryGetValue("Targets", out RavenJToken jTargets) && jTargets is RavenJArray arrTargets)
                {
                    var targets = arrTargets.Values();
                    foreach (var target in targets)
                    {
                        // Entries that are not JSON objects are skipped.
                        if (target is RavenJObject obj)
                        {
                            var is_sqlserver = obj.Value<string>("$type").Contains("SqlServer");
                            if (is_sqlserver)
                            {
                                bjt.hasSqlDatabases = true;
                                dynamic connectionString = bjt.StringValue(((dynamic) new DynamicJsonObject(obj)).Connection.ConnectionString);
                                // Both documents are stored under fixed ids, so later SQL targets
                                // loaded in the same session reuse this set instead of creating
                                // another.
                                var variables = session.Load<VariableSet>("variablesets-databases");
                                if (variables == null)
                                {
                                    var variableSet = new LibraryVariableSet
                                    {
                                        Name = "Databases",
                                        Description = "Databases imported from Red Gate Deployment Manager",
                                        VariableSetId = "variablesets-databases"
                                    };

                                    variables = new VariableSet
                                    {
                                        OwnerId = "libraryvariablesets-databases"
                                    };

                                    variables.Variables.Add("SqlCiPath", "C:\\Program Files (x86)\\Red Gate\\SQL Automation Pack 1\\sqlCI\\sqlCI.exe");
                                    variables.Variables.Add("SqlComparePath", "C:\\Program Files (x86)\\Red Gate\\SQL Automation Pack 1\\sqlCI\\SC\\SQLCompare.exe");
                                    session.Store(variableSet, "libraryvariablesets-databases");
                                    session.Store(variables, "variablesets-databases");
                                }
                                // Keeps only letters, digits, '_' and '-', so "Prod DB #1" becomes
                                // "ProdDB1".
                                var cleanerName = new string(((string) obj.Value<string>("Name")).ToCharArray().Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());

                                // Uniqueness is checked on "name|environment id", so the same
                                // database name can repeat in different environments but not
                                // within one.
                                var machineName = cleanerName.UniquifyString(name => machineNamesInUse.Contains(name + "|" + newEnv.Id));
                                machineNamesInUse.Add(machineName + "|" + newEnv.Id);

                                var conn = new SqlConnectionStringBuilder(connectionString);

                                // A blank or whitespace password is left in the connection string
                                // unchanged.
                                if (!string.IsNullOrWhiteSpace(conn.Password))
                                {
                                    variables.Variables.Add(new VariableDeclaration(machineName + "_Password", bjt.encryption.StringToCiphertext(conn.Password))
                                    {
                                        Scope = new ScopeSpecification
                                        {
                                            {ScopeField.Environment, newEnv.Id}
                                        }
                                    });
                                    // The connection string now holds a
                                    // "#{ProdDB1_Password}"-style reference instead of the
                                    // plaintext password, which lives only in the encrypted
                                    // variable above.
                                    conn.Password = "#{" + machineName + "_Password}";
                                }
                                // Records the legacy target Id against the chosen variable name,
                                // overwriting any earlier entry for the same Id.
                                bjt.sqlMachineIdsToNames[obj.Value<string>("Id")] = machineName;

                                variables.Variables.Add(new VariableDeclaration(machineName, conn.ToString())
                                {
                                    Scope = new ScopeSpecification
                                    {
                                        {ScopeField.Environment, newEnv.Id}
                                    }
                                });

                            }
                            else
                            {
                                var id = obj.Value<string>("Id");
                                // Machine names are checked against machineNamesInUse with no
                                // environment suffix, so they stay unique across all environments,
                                // unlike the SQL names.
                                var newMac = new Machine
                                {
                                    Name = obj.Value<string>("Name").UniquifyStringFriendly(machineNamesInUse.Contains)
                                };
                                // The scheme is always forced to https. The port changes only when
                                // tentaclePort is set; otherwise the legacy URI's port is kept.
                                var uri = new UriBuilder(obj.Value<string>("Uri")) { Scheme = "https" };
                                if (tentaclePort.HasValue)
                                {
                                    uri.Port = tentaclePort.Value;
                                }
                                newMac.Uri = uri.Uri;
                                newMac.Thumbprint = obj.Value<string>("Thumbprint");
                                // The role is the machine name without spaces or commas, made
                                // unique among machineRoles, so "Web, 01" gives "Web01".
                                newMac.Roles.Add(newMac.Name.Replace(" ", "").Replace(",", "").UniquifyString(machineRoles.Contains));
                                newMac.EnvironmentIds.Add(newEnv.Id);
                                machineRoles.Add(newMac.Roles.First());
                                // Wraps the raw target object in a new Document keyed by the
                                // legacy Id and the new machine name.
                                bjt.StoreMappedDocument(session, newMac, new Document(new DocumentReference(id, newMac.Name), obj));
                                // The name is registered after storing, so later targets cannot
                                // reuse it.
                                machineNamesInUse.Add(newMac.Name);
                            }
                        }
                    }
                }
            }
        }
    }
}
