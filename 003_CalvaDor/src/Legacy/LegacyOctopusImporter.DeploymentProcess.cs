/*
 * Turns the steps of a legacy project or release, read as a dynamic object, into a new
 * DeploymentProcess that holds one DeploymentStep with exactly one DeploymentAction per source
 * step. Each step's "$type" string picks an action type by substring match. The matching branch
 * copies that step's fields into action properties, mostly as strings. Every property value is
 * then passed through ReplaceRedGateExpressionsWithOctopus, and target roles are gathered from the
 * step's roles and its destination machines. Feed, environment, team and machine ids go through
 * the class's Map and MapAll, while database connection strings come from the class-level
 * sqlMachineIdsToNames dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Octopus.Platform.Documents.Commands;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Hosting;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Model;
using Octopus.Platform.Util;
using Octopus.Shared.Resources;
using Octopus.Platform.Variables;

namespace CalvaDor.Legacy
{
    public partial class LegacyOctopusImporter : ILegacyOctopusImporter, IDisposable
    {
        /// <summary>
        /// The machines list is used only to look up the roles of destination machines.
        /// sourceProjectOrRelease must expose an enumerable Steps, and the resulting process keeps
        /// the source step order.
        /// </summary>
        private DeploymentProcess ConvertStepsToDeploymentProcess(List<Machine> machines, dynamic sourceProjectOrRelease)
        {
            var deploymentProcess = new DeploymentProcess();
            // Holds the names already handed out in this process. Comparison ignores case, so
            // "Deploy" and "deploy" count as the same name.
            var uniqueActionNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (dynamic retrySourceStep in (IEnumerable)sourceProjectOrRelease.Steps)
            {
                // The "$type" value is read through the dynamic indexer and decides which branch
                // below fills the action; a null value would fail at the first IndexOf test.
                string type = retrySourceStep["$type"];
                string stepName = (string)retrySourceStep.Name;
                if (string.IsNullOrWhiteSpace(stepName))
                {
                    // A null, empty or whitespace-only name gets a generated name with a fresh
                    // GUID, so the name differs on every import run.
                    stepName = "Anonymous step " + Guid.NewGuid();
                }
                // The name is made valid first and only then uniquified, so the uniqueness check
                // sees its final form. Adding it to the set right afterwards makes any later step
                // with the same name receive a different one.
                stepName = PathSegmentValidator.MakeValid(stepName);
                stepName = Uniquifier.UniquifyStringFriendly(stepName, uniqueActionNames.Contains);
                uniqueActionNames.Add(stepName);

                // The action Id is the source step Id with an "action-" prefix, while the step
                // built below reuses the bare source Id, so the two ids stay distinct.
                var action = new DeploymentAction
                {
                    Id = "action-" + retrySourceStep.Id,
                    Name = stepName
                };
                // Branches are tested in this order and the first substring hit wins, so a type
                // containing both "Azure" and "PackageStep" is treated as Azure. Matching ignores
                // case.
                if (type.IndexOf("Azure", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.Azure";
                    // Azure environments replace whatever the action had via MapAll, whereas the
                    // Email and Manual branches append Map results and drop nulls.
                    action.Environments.ReplaceAll(MapAll((string[]) retrySourceStep.Environments));
                    action.Properties[SpecialVariables.Action.Azure.CloudServiceName] = new PropertyValue((string) retrySourceStep.CloudServiceName);
                    action.Properties[SpecialVariables.Action.Azure.StorageAccountName] = new PropertyValue((string) retrySourceStep.StorageAccountName);
                    action.Properties[SpecialVariables.Action.Azure.SubscriptionId] = new PropertyValue((string) retrySourceStep.SubscriptionId);
                    action.Properties[SpecialVariables.Action.Azure.Slot] = new PropertyValue((string) retrySourceStep.Slot);
                    // bool.ToString gives "True" or "False", which is the form every boolean
                    // property in this method is stored in.
                    action.Properties[SpecialVariables.Action.Azure.SwapIfPossible] = new PropertyValue(((bool) retrySourceStep.SwapIfPossible).ToString());
                    action.Properties[SpecialVariables.Action.Azure.UseCurrentInstanceCount] = new PropertyValue(((bool) retrySourceStep.UseCurrentInstanceCount).ToString());
                    action.Properties[SpecialVariables.Action.Package.NuGetPackageId] = new PropertyValue((string) retrySourceStep.NuGetPackageId);

                    // The source feed id goes through Map before it is cast to a string, so the
                    // property holds the mapped id rather than the legacy one.
                    action.Properties[SpecialVariables.Action.Package.NuGetFeedId] = new PropertyValue((string) Map(retrySourceStep.FeedId));
                }

                else if (type.IndexOf("ScriptStep", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.Script";
                    action.Properties[SpecialVariables.Action.Script.ScriptBody] = new PropertyValue((string) retrySourceStep.Script);
                }
                else if (type.IndexOf("PackageStep", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.TentaclePackage";

                    action.Properties[SpecialVariables.Action.Package.NuGetPackageId] = new PropertyValue((string) retrySourceStep.NuGetPackageId);
                    action.Properties[SpecialVariables.Action.Package.NuGetFeedId] = new PropertyValue((string) Map(retrySourceStep.FeedId));

                    action.Properties[SpecialVariables.Action.Package.CustomInstallationDirectory] = new PropertyValue((string) retrySourceStep.CustomInstallationDirectory);
                    action.Properties[SpecialVariables.Action.Package.CustomInstallationDirectoryShouldBePurgedBeforeDeployment] = new PropertyValue(((bool) retrySourceStep.CustomInstallationDirectoryShouldBePurgedBeforeDeployment).ToString());
                    action.Properties[SpecialVariables.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings] = new PropertyValue(((bool) retrySourceStep.AutomaticallyUpdateAppSettingsAndConnectionStrings).ToString());
                    action.Properties[SpecialVariables.Action.Package.AutomaticallyRunConfigurationTransformationFiles] = new PropertyValue(((bool) retrySourceStep.AutomaticallyRunConfigurationTransformationFiles).ToString());
                    action.Properties[SpecialVariables.Action.Package.AdditionalXmlConfigurationTransforms] = new PropertyValue((string) retrySourceStep.AdditionalXmlConfigurationTransforms);

                    action.Properties[SpecialVariables.Action.Package.UpdateIisWebsite] = new PropertyValue(((bool) retrySourceStep.UpdateIisWebsite).ToString());
                    action.Properties[SpecialVariables.Action.Package.UpdateIisWebsiteName] = new PropertyValue((string) retrySourceStep.UpdateIisWebsiteName);

                    action.Properties[SpecialVariables.Action.Package.ShouldDownloadOnTentacle] = new PropertyValue(((bool) retrySourceStep.TentacleShouldPerformDownload).ToString());

                    // Standard feature set for package steps. The Database template below
                    // overwrites this entry with the database feature alone.
                    action.Properties[SpecialVariables.Action.EnabledFeatures] = new PropertyValue("Octopus.Features.ConfigurationTransforms,Octopus.Features.ConfigurationVariables,Octopus.Features.CustomDirectory,Octopus.Features.IisHome");

                    var t = (string) retrySourceStep.TemplateIdentifier;
                    // Only the "Database" template adds database deployment settings; steps with
                    // any other template keep just the plain package properties.
                    if (t == "Database")
                    {
                        // These defaults apply when the step has no custom variables: post-deploy
                        // validation on ("True") and an empty database name.
                        var enablePostDeployValidation = true.ToString();
                        var databaseName = string.Empty;
                        var customVariables = retrySourceStep.CustomVariables;
                        if (customVariables != null)
                        {
                            enablePostDeployValidation = ReadCustomVariable(customVariables, "RedGateDatabaseAllowPostDeployValidation");
                            databaseName = ReadCustomVariable(customVariables, "RedGateDatabaseName");
                        }

                        action.Properties[SpecialVariables.Action.EnabledFeatures] = new PropertyValue("Octopus.Features.RedGateDatabase");
                        action.Properties["Octopus.Action.RedGateDatabase.Enabled"] = new PropertyValue(true.ToString());
                        action.Properties["Octopus.Action.RedGateDatabase.DatabaseName"] = new PropertyValue(ReplaceRedGateExpressionsWithOctopus(databaseName));
                        action.Properties["Octopus.Action.RedGateDatabase.PostDeployValidationEnabled"] = new PropertyValue(enablePostDeployValidation);
                        action.Properties["Octopus.Action.RedGateDatabase.CompareOptions"] = new PropertyValue("IgnoreUsers,IgnoreCertificatesAndCryptoKeys,ForceColumnOrder,ThrowOnFileParseFailed");
                        // These are variable references rather than literal paths, so the actual
                        // tool paths are supplied by variables at deploy time.
                        action.Properties["Octopus.Action.RedGateDatabase.SqlCiPath"] = new PropertyValue("#{SqlCiPath}");
                        action.Properties["Octopus.Action.RedGateDatabase.SqlComparePath"] = new PropertyValue("#{SqlComparePath}");
                        var ids = new List<string>();
                        // Each destination machine's raw MachineId, not passed through Map, is
                        // looked up in sqlMachineIdsToNames. Machines without an entry are skipped
                        // without any warning.
                        var sqlDestinationMachines = (IEnumerable<object>) retrySourceStep.DestinationMachines;
                        if (sqlDestinationMachines != null && sqlDestinationMachines.Any())
                        {
                            foreach (dynamic machine in sqlDestinationMachines)
                            {
                                dynamic sqlMachineId = machine.MachineId;
                                string name;
                                if (sqlMachineIdsToNames.TryGetValue(sqlMachineId, out name))
                                {
                                    ids.Add("#{" + name + "}");
                                }
                            }
                        }
                        // Each found name becomes a "#{name}" reference, with duplicates removed,
                        // one per line. For example, two machines named DbA and one named DbB give
                        // "#{DbA}" and "#{DbB}" on separate lines. With no matches the property is
                        // an empty string.
                        action.Properties["Octopus.Action.RedGateDatabase.ConnectionStrings"] = new PropertyValue(string.Join(Environment.NewLine, ids.Distinct()));
                    }
                }
                else if (type.IndexOf("FileTransferProtocol", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.Ftp";

                    action.Properties[SpecialVariables.Action.Package.NuGetPackageId] = new PropertyValue((string) retrySourceStep.NuGetPackageId);
                    action.Properties[SpecialVariables.Action.Package.NuGetFeedId] = new PropertyValue((string) Map(retrySourceStep.FeedId));

                    action.Properties[SpecialVariables.Action.Ftp.Host] = new PropertyValue((string) retrySourceStep.FtpHost);
                    action.Properties[SpecialVariables.Action.Ftp.Username] = new PropertyValue((string) retrySourceStep.FtpUsername);
                    action.Properties[SpecialVariables.Action.Ftp.UseFtps] = new PropertyValue(((bool) retrySourceStep.UseFtps).ToString());
                    action.Properties[SpecialVariables.Action.Ftp.DeleteDestinationFiles] = new PropertyValue(((bool) retrySourceStep.DeleteDestinationFiles).ToString());
                    // A missing port falls back to 21. The number is written with the invariant
                    // culture, so 2121 becomes "2121" whatever the machine's locale.
                    action.Properties[SpecialVariables.Action.Ftp.FtpPort] = new PropertyValue(((int?) retrySourceStep.FtpPort ?? 21).ToString(CultureInfo.InvariantCulture));
                    action.Properties[SpecialVariables.Action.Ftp.RootDirectory] = new PropertyValue((string) retrySourceStep.FtpRootDirectory);


                    // Same features as package steps minus IisHome. Config variable updates and
                    // transforms are forced on rather than read from the source step.
                    action.Properties[SpecialVariables.Action.EnabledFeatures] = new PropertyValue("Octopus.Features.ConfigurationTransforms,Octopus.Features.ConfigurationVariables,Octopus.Features.CustomDirectory");
                    action.Properties[SpecialVariables.Action.Package.AutomaticallyUpdateAppSettingsAndConnectionStrings] = new PropertyValue(true.ToString());
                    action.Properties[SpecialVariables.Action.Package.AutomaticallyRunConfigurationTransformationFiles] = new PropertyValue(true.ToString());
                }
                else if (type.IndexOf("Email", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.Email";

                    action.Properties[SpecialVariables.Action.Email.To] = new PropertyValue((string) retrySourceStep.To);
                    action.Properties[SpecialVariables.Action.Email.Cc] = new PropertyValue((string) retrySourceStep.Cc);
                    action.Properties[SpecialVariables.Action.Email.Bcc] = new PropertyValue((string) retrySourceStep.Bcc);
                    action.Properties[SpecialVariables.Action.Email.Subject] = new PropertyValue((string) retrySourceStep.Subject);
                    action.Properties[SpecialVariables.Action.Email.Body] = new PropertyValue((string) retrySourceStep.Body);

                    action.Properties[SpecialVariables.Action.Email.IsHtml] = new PropertyValue(((bool) retrySourceStep.IsHtml).ToString());

                    // Unlike the Azure branch, this tolerates a null Environments list, which
                    // leaves the action with no environments. Ids for which Map returns null are
                    // dropped.
                    if (retrySourceStep.Environments != null)
                    {
                        var environmentIds = ((IEnumerable) retrySourceStep.Environments).Cast<string>();
                        var environments = environmentIds.Select(e => Map(e)).Where(e => e != null);
                        action.Environments.AddRange(environments);
                    }
                }
                else if (type.IndexOf("Manual", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    action.ActionType = "Octopus.Manual";
                    action.Properties[SpecialVariables.Action.Manual.Instructions] = new PropertyValue((string) retrySourceStep.Instructions);
                    // The single authorizing group id is mapped and stored as the responsible team
                    // value.
                    action.Properties[SpecialVariables.Action.Manual.ResponsibleTeamIds] = new PropertyValue(Map(((string) retrySourceStep.AuthorizingGroupId)));

                    if (retrySourceStep.Environments != null)
                    {
                        var environmentIds = ((IEnumerable) retrySourceStep.Environments).Cast<string>();
                        var environments = environmentIds.Select(e => Map(e)).Where(e => e != null);
                        action.Environments.AddRange(environments);
                    }
                }
                else
                {
                    // An unrecognised type still yields a step and an action, but with no action
                    // type and no type-specific properties.
                    log.WarnFormat("Unknown step type: " + type);
                }

                // Keys are copied to a list first so the collection is not being enumerated while
                // its entries are reassigned. Every property set by any branch above is rewritten
                // here.
                foreach (var key in action.Properties.Keys.ToList())
                {
                    action.Properties[key] = new PropertyValue(ReplaceRedGateExpressionsWithOctopus(action.Properties[key].CleartextValue));
                }

                // Explicit destination roles come first in the list; roles taken from destination
                // machines are appended after them.
                string[] roles = retrySourceStep.DestinationRoles;
                var targetRoles = new List<string>();
                if (roles != null)
                {
                    targetRoles.AddRange(roles);
                }

                // Pull the target roles from the destination machines too
                var destinationMachines = (IEnumerable<object>) retrySourceStep.DestinationMachines;
                if (destinationMachines != null && destinationMachines.Any())
                {
                    foreach (dynamic machine in destinationMachines)
                    {
                        // Here the MachineId is mapped before matching against machines, unlike
                        // the database lookup above. Ids with no match add nothing, only each
                        // machine's first role is taken, and repeated roles are not removed.
                        dynamic machineId = Map(machine.MachineId);
                        var sourceMachine = machines.FirstOrDefault(m => m.Id == machineId);
                        if (sourceMachine != null)
                        {
                            targetRoles.Add(sourceMachine.Roles.FirstOrDefault());
                        }
                    }
                }

                // Step and action share the uniquified name, so the step name is unique within the
                // process too.
                var deploymentStep = new DeploymentStep
                {
                    Id = (string) retrySourceStep.Id,
                    Name = action.Name
                };

                // Roles are joined with commas, so "web" and "db" give "web,db". A step that ends
                // up with no roles at all falls back to the "octopus" role.
                if (targetRoles.Count > 0)
                {
                    deploymentStep.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue(string.Join(",",targetRoles));
                }
                else
                {
                    deploymentStep.Properties[SpecialVariables.Action.TargetRoles] = new PropertyValue("octopus");
                }

                // Each step holds exactly one action, and steps are appended in source order.
                deploymentStep.Actions.Add(action);
                deploymentProcess.Steps.Add(deploymentStep);
            }

            return deploymentProcess;
        }
    }
}
