/*
 * Describes a deployment step that uploads a NuGet package over FTP or FTPS, holding the feed,
 * host, credentials, port, root directory and whether destination files are deleted. Duplicate
 * builds a field-by-field copy. ContributeVariables publishes the settings as named variables
 * after the base step's id, logical id and name, including the legacy package variables.
 */
using System.Globalization;
using Octopus.Core.Model.Security;
using Octopus.Shared.Contracts;

namespace Octopus.Core.Model
{
    public class FileTransferProtocolStep : Step, IPackageStep, ITargetEnvironments
    {
        public FileTransferProtocolStep()
        {
            Environments = new DocumentReferenceCollection();
        }

        public string NuGetPackageId { get; set; }
        public string NuGetPackageVersion { get; set; }
        public string FeedId { get; set; }

        public string FtpHost { get; set; }
        public string FtpUsername { get; set; }
        /// <summary>
        /// Kept as an EncryptedValue and turned into a string only when variables are contributed.
        /// </summary>
        public EncryptedValue FtpPassword { get; set; }
        public bool UseFtps { get; set; }
        /// <summary>
        /// Nullable, and an unset port is published as "0".
        /// </summary>
        public int? FtpPort { get; set; }
        public string FtpRootDirectory { get; set; }

        public bool DeleteDestinationFiles { get; set; }

        /// <summary>
        /// The private setter allows replacement only inside this class, as Duplicate does with the
        /// cloned collection.
        /// </summary>
        public DocumentReferenceCollection Environments { get; private set; }

        public override Step Duplicate()
        {
            return new FileTransferProtocolStep
                       {
                           Id = Id,
                           DeleteDestinationFiles = DeleteDestinationFiles,
                           Environments = Environments.Clone(),
                           FeedId = FeedId,
                           FtpHost = FtpHost,
                           FtpPassword = FtpPassword,
                           FtpPort = FtpPort,
                           FtpRootDirectory = FtpRootDirectory,
                           FtpUsername = FtpUsername,
                           Name = Name,
                           NuGetPackageId = NuGetPackageId,
                           NuGetPackageVersion = NuGetPackageVersion,
                           UseFtps = UseFtps
                       };
        }

        /// <summary>
        /// LogicalId is the GUID Id, so it survives renames and is shared with copies made by
        /// Duplicate.
        /// </summary>
        public override string LogicalId
        {
            get { return Id; }
        }

        public override void ContributeVariables(VariableDictionary variables)
        {
            base.ContributeVariables(variables);

            variables.Set(SpecialVariables.Step.IsFtpDeployment, true.ToString());
            variables.Set(SpecialVariables.Step.Package.NuGetPackageId, NuGetPackageId);
            variables.Set(SpecialVariables.Step.Package.NuGetPackageVersion, NuGetPackageVersion);
            variables.Set(SpecialVariables.Step.Ftp.DeleteDestinationFiles, DeleteDestinationFiles.ToString());
            // InvariantCulture keeps the number culture-neutral: a null port gives "0" and 21
            // gives "21".
            variables.Set(SpecialVariables.Step.Ftp.FtpPort, (FtpPort ?? 0).ToString(CultureInfo.InvariantCulture));
            variables.Set(SpecialVariables.Step.Ftp.Username, FtpUsername);
            // The cast uses EncryptedValue's own explicit conversion to string.
            variables.Set(SpecialVariables.Step.Ftp.Password, (string)FtpPassword);
            variables.Set(SpecialVariables.Step.Ftp.Host, FtpHost);
            variables.Set(SpecialVariables.Step.Ftp.RootDirectory, FtpRootDirectory);
            variables.Set(SpecialVariables.Step.Ftp.UseFtps, UseFtps.ToString());

            // Legacy Octopack variables
            variables.Set(SpecialVariables.Step.Package.LegacyPackageName, NuGetPackageId);
            variables.Set(SpecialVariables.Step.Package.LegacyPackageVersion, NuGetPackageVersion);
            // A null id or version becomes empty in the concatenation, so a missing id with
            // version 1.0.0 gives ".1.0.0".
            variables.Set(SpecialVariables.Step.Package.LegacyPackageNameAndVersion, NuGetPackageId + "." + NuGetPackageVersion);
        }
    }
}
