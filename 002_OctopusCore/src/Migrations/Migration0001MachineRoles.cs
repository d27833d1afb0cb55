/*
 * Converts machines that were stored inline in each environment document into standalone Machine
 * documents, giving each one its own role name. It then rewrites the steps and variables of
 * projects and releases to point at those roles and ids. Execute runs the phases in order, each in
 * its own session: count releases, import machines, update projects, then page through the
 * releases. Old fields such as Machines, DestinationMachines and a variable's Machine object are
 * read from the stored JSON captured by JsonCapturer, not from the typed objects. The
 * ImportedMachines maps built by the import are the only state the later phases share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Octopus.Core.Model;
using Octopus.Core.Persistance;
using Octopus.Shared.Util;
using Raven.Abstractions.Exceptions;
using Raven.Client;
using Raven.Client.Linq;
using Raven.Json.Linq;
using System.Diagnostics;
using Extensions = Raven.Json.Linq.Extensions;

namespace Octopus.Core.Migrations
{
    public class Migration0001MachineRoles : IMigration
    {
        /// <summary>
        /// Key for an old machine: its environment id plus its machine id within that environment.
        /// Equality and hashing both ignore case, so lookups from steps and variables match
        /// whatever the casing of the stored ids.
        /// </summary>
        class MachineReference
        {
            readonly string environmentId;
            readonly string machineId;

            public MachineReference(string environmentId, string machineId)
            {
                this.environmentId = environmentId;
                this.machineId = machineId;
            }

            public string MachineId
            {
                get { return machineId; }
            }

            public string EnvironmentId
            {
                get { return environmentId; }
            }

            /// <summary>
            /// Both ids are compared with OrdinalIgnoreCase, and a null id only matches another
            /// null.
            /// </summary>
            bool Equals(MachineReference other)
            {
                return string.Equals(environmentId, other.environmentId, StringComparison.OrdinalIgnoreCase) && string.Equals(machineId, other.machineId, StringComparison.OrdinalIgnoreCase);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // An exact type check, so an instance of a derived type never compares equal.
                if (obj.GetType() != GetType()) return false;
                return Equals((MachineReference)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Hashes the lower-cased ids so that references differing only in case, which
                    // Equals treats as equal, also get the same hash. The multiply-and-xor mixes
                    // the two parts, and unchecked lets the product wrap instead of throwing.
                    return ((environmentId != null ? environmentId.ToLowerInvariant().GetHashCode() : 0) * 397) ^ (machineId != null ? machineId.ToLowerInvariant().GetHashCode() : 0);
                }
            }

            public override string ToString()
            {
                // For example, environment "Environments-1" and machine "m1" give
                // "Environments-1/m1".
                return environmentId + "/" + machineId;
            }
        }

        public class ReleaseVariable
        {
            public string ReleaseId { get; set; }
            public string VariableId { get; set; }
            public string MachineId { get; set; }
            public string EnvironmentId { get; set; }
        }


        readonly ILog log;
        public int Version { get; private set; }

        public Migration0001MachineRoles(ILog log)
        {
            this.log = log;
            // Migrator compares this value with the stored schema version, so this migration runs
            // only while that version is below 1.
            Version = 1;
        }

        public void Execute(IDocumentStore store)
        {
            // Filled by the import phase and then read by both the project phase and the release
            // phase.
            ImportedMachines importedMachines = null;

            var totalReleases = 0;
            // Counted up front in a separate session only so the progress messages can show a
            // total.
            using (var session = store.OpenSession())
            {
                totalReleases = session.Query<Release>().Count();
            }

            using (var session = store.OpenSession())
            using (JsonCapturer.EnableJsonCapturing(session))
            {
                // Import the machines, keeping all of the old data around for extraction
                importedMachines = ImportMachines(session);
                // Commits all new Machine documents in one batch before any project or release is
                // changed.
                session.SaveChanges();
            }

            using (var session = store.OpenSession())
            using (JsonCapturer.EnableJsonCapturing(session))
            {
                // Projects are rewritten in a single session and saved together, unlike releases,
                // which are paged.
                ProcessProjects(session, importedMachines);
                session.SaveChanges();
            }

            // started is both the skip offset for the next page and the running count shown in the
            // log.
            var started = 0;
            int processed;
            // ProcessReleases returns the size of the page it handled, so the loop ends on the
            // first empty page. For example, 300 releases are handled as pages of 128, 128 and 44,
            // and the fourth call returns 0.
            while ((processed = ProcessReleases(started, store, importedMachines)) > 0)
            {
                started += processed;
                log.InfoFormat("Processed {0} of {1} releases", started, totalReleases);
                
                // Collects, runs pending finalizers, then collects again, so objects released by
                // finalizers are also reclaimed before the next page is loaded.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        /// <summary>
        /// Creates a Machine document for each machine object in each environment's Machines array.
        /// It returns two maps keyed by the old environment/machine reference: one gives the new
        /// role name and the other gives the new document id.
        /// </summary>
        ImportedMachines ImportMachines(IDocumentSession session)
        {
            var environments = session.Query<DeploymentEnvironment>().WaitForAges().FetchAll();

            // Role names handed out so far in this run, used to keep each generated name unique
            // across all environments.
            var reservedRoleNames = new HashSet<string>();

            var machinesToRoles = new Dictionary<MachineReference, string>();
            var machinesToIds = new Dictionary<MachineReference, string>();

            foreach (var environment in environments)
            {
                var environmentJson = JsonCapturer.GetJson(session, environment);

                var environmentId = session.Advanced.GetDocumentId(environment);
                var environmentName = environmentJson["Name"].Value<string>();

                var ravenMachines = environmentJson["Machines"];
                // An environment stored without a Machines value contributes no machines.
                if (ravenMachines != null)
                {
                    var machines = ravenMachines.Values<RavenJObject>();

                    log.Debug("Importing machines for environment: " + environmentName);

                    foreach (RavenJObject machine in machines)
                    {
                        var machineId = machine["Id"].Value<string>();
                        var machineName = machine["Name"].Value<string>();


                        var machineEndpointUri = machine["Uri"].Value<string>();
                        var machineEndpointThumbprint = machine["Thumbprint"].Value<string>();

                        // The environment name and machine name are joined with '-' and
                        // canonicalized, so "Production" and "Web 01" give "production-web01". If
                        // that name is already reserved, UniquifyString derives another one, using
                        // the "-{0}" format and reservedRoleNames.Contains as the test.
                        var newRoleName = Canonicalize(environmentName + "-" + machineName).UniquifyString(reservedRoleNames.Contains, "-{0}");
                        reservedRoleNames.Add(newRoleName);

                        var machineReference = new MachineReference(environmentId, machineId);

                        // The Uri constructor throws UriFormatException when the stored value is
                        // not a valid absolute URI, and that ends the import before anything is
                        // saved.
                        var newMachine = new Machine(machineName, new Uri(machineEndpointUri), machineEndpointThumbprint);

                        // The new machine keeps its original environment and carries its own role,
                        // so a step that targeted this machine can target the role instead.
                        newMachine.Environments.Add(environmentId);
                        newMachine.Roles.Add(newRoleName);

                        session.Store(newMachine);

                        // Dictionary.Add throws on a duplicate key, so two machines in one
                        // environment whose ids differ only in case stop the migration.
                        machinesToRoles.Add(machineReference ,newRoleName);
                        machinesToIds.Add(machineReference, newMachine.Id);
                    }
                }
            }

            return new ImportedMachines { MachinesToRoles = machinesToRoles, MachinesToIds = machinesToIds };
        }

        /// <summary>
        /// Rewrites the steps and variables of each project from its captured JSON. The tracked
        /// Project objects are changed in place and saved by the caller's SaveChanges.
        /// </summary>
        void ProcessProjects(IDocumentSession session, ImportedMachines machines)
        {
            var projects = session.Query<Project>().WaitForAges().FetchAll();
            foreach (var project in projects)
            {
                var projectJson = JsonCapturer.GetJson(session, project);

                log.Info("Updating project: " + project.Name);

                UpdateSteps(projectJson, project.Steps, machines);
                UpdateVariables(projectJson, project.Variables, machines);
            }
        }

        /// <summary>
        /// Loads up to 128 releases ordered by Assembled, starting at skip. It rewrites their steps
        /// and variables, saves, and returns how many releases the page held.
        /// </summary>
        int ProcessReleases(int skip, IDocumentStore store, ImportedMachines machines)
        {
            List<Release> page;
            int processed;

            using (var session = store.OpenSession())
            using (JsonCapturer.EnableJsonCapturing(session))
            {
                while (true)
                {
                    try
                    {
                        RavenQueryStatistics stats;
                        // The statistics report whether the index was stale. Ordering by Assembled
                        // gives every call the same sequence, so the skip offsets line up from
                        // page to page.
                        page = session.Query<Release>().Statistics(out stats).OrderBy(o => o.Assembled).Skip(skip).Take(128).ToList();

                        // On a stale index the method waits one second and starts over in a new
                        // session with the same skip, and it keeps doing so until the results are
                        // not stale.
                        if (stats.IsStale)
                        {
                            Thread.Sleep(1000);
                            return ProcessReleases(skip, store, machines);
                        }

                        foreach (var release in page)
                        {
                            var releaseJson = JsonCapturer.GetJson(session, release);

                            UpdateSteps(releaseJson, release.Steps, machines);
                            UpdateVariables(releaseJson, release.Variables, machines);
                        }

                        session.SaveChanges();
                        processed = page.Count;

                        break;
                    }
                    catch (ConcurrencyException)
                    {
                        // After a concurrency conflict or a timeout, the loop waits 100 ms and
                        // repeats the query and the updates in the same session. Any other
                        // exception propagates to Execute.
                        Thread.Sleep(100);
                    }
                    catch (TimeoutException)
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            return processed;
        }

        /// <summary>
        /// For each step in the JSON Steps array that matches a typed PackageStep, adds the role of
        /// each old destination machine to that step's DestinationRoles.
        /// </summary>
        void UpdateSteps(RavenJObject json, IList<Step> steps, ImportedMachines machines)
        {
            var stepsJson = json["Steps"];
            // A missing Steps value, or one that is not an array, leaves the steps unchanged.
            if (stepsJson == null || !(stepsJson is RavenJArray)) return;

            foreach (var stepJson in stepsJson.Values<RavenJObject>())
            {
                var id = stepJson["Id"].Value<string>();

                // The JSON step is matched to the typed step by id. Steps that are not package
                // steps, or that have no match, are skipped.
                var packageStep = steps.OfType<PackageStep>().FirstOrDefault(s => s.Id == id);

                if (packageStep == null)
                    continue;

                if (stepJson["DestinationMachines"] != null)
                {
                    foreach (var destinationJson in stepJson["DestinationMachines"].Values<RavenJObject>())
                    {
                        var environmentId = destinationJson["EnvironmentId"].Value<string>();
                        var machineId = destinationJson["MachineId"].Value<string>();

                        var machineReference = new MachineReference(environmentId, machineId);

                        string roleName;
                        // A destination whose machine was not imported has no entry in the map and
                        // adds no role.
                        if (machines.MachinesToRoles.TryGetValue(machineReference, out roleName))
                        {
                            packageStep.DestinationRoles.Add(roleName);
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each variable whose JSON holds an old environment/machine object, sets the typed
        /// variable's MachineId from the import maps.
        /// </summary>
        void UpdateVariables(RavenJObject json, IList<Variable> variables, ImportedMachines machines)
        {
            foreach (var variableJson in json["Variables"].Values<RavenJObject>())
            {
                var id = variableJson["Id"].Value<string>();

                var variable = variables.FirstOrDefault(v => v.Id == id);

                if (variable == null)
                    continue;

                var machine = variableJson["Machine"];

                // A scalar value, such as a JSON null, is not an environment/machine object, so
                // the variable is left unchanged.
                if (machine is RavenJValue)
                    continue;

                var machineJson = machine.Value<RavenJObject>();

                if (machineJson == null)
                    continue;

                var environmentId = machineJson["EnvironmentId"].Value<string>();
                var machineId = machineJson["MachineId"].Value<string>();

                var machineReference = new MachineReference(environmentId, machineId);

                string roleName;
                // The lookup uses MachinesToIds, so MachineId receives the id of the new Machine
                // document.
                if (machines.MachinesToIds.TryGetValue(machineReference, out roleName))
                {
                    variable.MachineId = roleName;
                    continue;
                }
            }
        }

        /// <summary>
        /// Keeps only letters, digits and hyphens, trims hyphens from both ends and lower-cases the
        /// result. For example, "-Production-Web 01!" becomes "production-web01".
        /// </summary>
        static string Canonicalize(string input)
        {
            return new string(input.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()).Trim().Trim('-').ToLowerInvariant();
        }

        /// <summary>
        /// The results of the import phase passed to the later phases. Both maps use the
        /// case-insensitive MachineReference as their key.
        /// </summary>
        class ImportedMachines
        {
            public Dictionary<MachineReference, string> MachinesToRoles;
            public Dictionary<MachineReference, string> MachinesToIds;
        }
    }
}
