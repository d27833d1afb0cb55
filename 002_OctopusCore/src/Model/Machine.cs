/*
 * Models a deployment target machine with its roles, environments and last health check. It
 * derives a status message and an upgrade flag by comparing the reported Tentacle version with
 * this assembly's file version. The computed properties are marked JsonIgnore, so they are not
 * stored with the document. It also publishes the machine id and name as deployment variables.
 */
using System;
using Raven.Imports.Newtonsoft.Json;
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
    public class Machine : IContributeVariables
    {
        /// <summary>
        /// Set once per process from this assembly's file version with the revision zeroed, so
        /// machines that differ only in revision never need upgrading.
        /// </summary>
        static readonly Version ExpectedVersion;

        static Machine()
        {
            var version = new Version(typeof (Machine).Assembly.GetFileVersion());
            ExpectedVersion = GetVersionWithoutRevision(version);
        }

        public Machine(string name, Uri uri, string thumbprint)
        {
            Guard.ArgumentNotNullOrEmpty(name, "name");
            Guard.ArgumentNotNull(uri, "uri");

            Name = name;
            Uri = uri;
            // Name and uri are required; a null thumbprint becomes an empty string.
            Thumbprint = thumbprint ?? string.Empty;
            Roles = new DocumentReferenceCollection();
            Environments = new DocumentReferenceCollection();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public Uri Uri { get; set; }
        public string Thumbprint { get; set; }

        public MachineHealth Health { get; set; }

        public bool Disabled { get; set; }

        public DocumentReferenceCollection Roles { get; private set; }
        public DocumentReferenceCollection Environments { get; private set; }

        [JsonIgnore]
        public MachineEndpoint Endpoint
        {
            get { return new MachineEndpoint(Uri, Thumbprint); }
        }

        [JsonIgnore]
        public string StatusSummary
        {
            get
            {
                // The checks run in priority order: disabled, then outdated, then never checked,
                // then the recorded status; any other status throws ArgumentOutOfRangeException.
                if (Disabled)
                    return "This machine has been disabled.";

                // NeedsUpgrading is false when Health is null, so Health.Version is only read here
                // when a health record exists.
                if (NeedsUpgrading ?? false)
                    return string.Format("This machine is running an old version of Tentacle ({0}).", Health.Version);

                if (Health == null)
                    return "This machine was recently added. Please perform a health check.";

                switch (Health.Status)
                {
                    case MachineStatus.Online:
                        return "Octopus was able to successfully establish a connection with this machine on " + Health.LastChecked.NormalFormatDateAndTime();
                    case MachineStatus.Offline:
                        return "There was a problem communicating with this machine (last checked: " + Health.LastChecked.NormalFormatDateAndTime() + ")";
                }
                
                throw new ArgumentOutOfRangeException();
            }
        }

        [JsonIgnore]
        public bool? NeedsUpgrading
        {
            get
            {
                if (Health == null || Health.Version == null)
                    return false;

                var version = Health.Version;
                version = GetVersionWithoutRevision(version);

                return version < ExpectedVersion;
            }
        }

        public static Machine Deleted
        {
            // Placeholder for references to a machine that no longer exists.
            get { return new Machine("(Deleted)", new Uri("http://null"), "DELETED"); }
        }

        static Version GetVersionWithoutRevision(Version version)
        {
            return new Version(version.Major, version.Minor, version.Build, 0);
        }

        public void ContributeVariables(VariableDictionary variables)
        {
#pragma warning disable 612,618
            variables.Set(SpecialVariables.Machine.LegacyMachineName, Name);
#pragma warning restore 612,618

            variables.Set(SpecialVariables.Machine.Id, Id);
            variables.Set(SpecialVariables.Machine.Name, Name);
        }
    }
}
