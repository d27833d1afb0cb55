/*
 * Holds the choices for an import-or-migrate wizard and turns them into command lines. The two
 * modes are one bool seen from both sides: IsImporting and IsMigrating are negations of the same
 * field. The rules in the "Source" rule set require only the fields of the active mode.
 * GenerateScript yields one migrator invocation for the chosen mode and, only when DryRun is off,
 * a second invocation that restarts the server service. New models start in import mode with
 * DryRun on.
 */
using System.Collections.Generic;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.ImportWizard
{
    using Octopus.Shared;

    public class ImportWizardModel : ViewModel, IScriptableViewModel
    {
        private string? directoryName;
        private string? password;
        public string InstanceName { get; set; }
        private bool isImporting;
        private string? masterKey;
        private string? backupPath;
        private bool dryRun;
        private bool forceOverwrite;
        private bool includeTaskLogs;

        public ImportWizardModel()
        {
            // The launcher's object initializer runs after this constructor, so it overwrites this
            // default instance name and the mode.
            InstanceName = ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.CalvaDor);
            Validator = CreateValidator();
            // Going through the property raises notifications for both IsImporting and
            // IsMigrating.
            IsImporting = true;
            // Starting with DryRun on also sets ExecuteButtonText to "Preview".
            DryRun = true;
        }

        public bool IsImporting
        {
            get => isImporting;

            set
            {
                isImporting = value;
                OnPropertyChanged(nameof(IsImporting));
                // IsMigrating has no field of its own, so its bindings refresh only because of
                // this explicit notification.
                OnPropertyChanged(nameof(IsMigrating));
            }
        }

        public bool IsMigrating
        {
            get => !isImporting;
            // Writing through IsImporting makes both notifications fire.
            set => IsImporting = !value;
        }

        public string? DirectoryName
        {
            get => directoryName;
            set
            {
                directoryName = value;
                OnPropertyChanged();
            }
        }

        public string? Password
        {
            get => password;
            set
            {
                password = value;
                OnPropertyChanged();
            }
        }

        public string? MasterKey
        {
            get => masterKey;
            set
            {
                masterKey = value;
                OnPropertyChanged();
            }
        }

        public string? BackupPath
        {
            get => backupPath;
            set
            {
                backupPath = value;
                OnPropertyChanged();
            }
        }

        public bool DryRun
        {
            get => dryRun;
            set
            {
                dryRun = value;
                OnPropertyChanged();
                // ExecuteButtonText is computed from DryRun, so without this extra notification
                // the button label would not refresh.
                OnPropertyChanged(nameof(ExecuteButtonText));
            }
        }

        public bool ForceOverwrite
        {
            get => forceOverwrite;
            set
            {
                forceOverwrite = value;
                OnPropertyChanged();
            }
        }

        public string ExecuteButtonText => DryRun ? "Preview" : "Import"; 

        public bool IncludeTaskLogs
        {
            get => includeTaskLogs;
            set
            {
                includeTaskLogs = value;
                OnPropertyChanged();
            }
        }

        private static IValidator CreateValidator()
        {
            var validator = new InlineValidator<ImportWizardModel>();

            // These rules run only when the "Source" rule set is selected. Each When clause ties a
            // field to one mode, so in migrate mode an empty DirectoryName passes.
            validator.RuleSet("Source", () =>
            {
                validator.RuleFor(m => m.DirectoryName).NotEmpty().When(m => m.IsImporting).WithMessage("Please specify a directory to import data from");
                validator.RuleFor(m => m.Password).NotEmpty().When(m => m.IsImporting).WithMessage("Please specify a password");
                validator.RuleFor(m => m.BackupPath).NotEmpty().When(m => m.IsMigrating).WithMessage("Please select a file to import data from");
                validator.RuleFor(m => m.MasterKey).NotEmpty().When(m => m.IsMigrating).WithMessage("Please specify the Calvador master key");
             });

            return validator;
        }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var toolPath = CommandLine.PathToOctopusMigratorExe();
            // This reads the backing field, which is the same value as IsImporting.
            if (isImporting)
            {
                // Import mode passes ForceOverwrite as the overwrite flag and IncludeTaskLogs
                // directly as include-tasklogs.
                yield return CliBuilder.ForTool(toolPath, "import", InstanceName)
                    .Argument("directory", DirectoryName)
                    .Argument("password", Password)
                    .Flag("dry-run", DryRun)
                    .Flag("overwrite", forceOverwrite)
                    .Flag("include-tasklogs", IncludeTaskLogs)
                    .Build();
            }
            else
            {
                // The migrate command has no overwrite flag, and it states task logs inversely:
                // IncludeTaskLogs false sets nologs.
                yield return CliBuilder.ForTool(toolPath, "migrate", InstanceName)
                    .Argument("file", BackupPath)
                    .Argument("master-key", MasterKey)
                    .Flag("dry-run", DryRun)
                    .Flag("nologs", !IncludeTaskLogs)
                    .Build();
            }

            // The restart is yielded only for a real run; a preview yields just the single
            // migrator command.
            if (!DryRun)
            {
                var pathToServerExe = CommandLine.PathToCalvaDorExe();

                yield return CliBuilder.RestartService(pathToServerExe, InstanceName).Build();
            }
        }

        /// <summary>
        /// No rollback steps exist, so the iterator yields nothing.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }
    }
}
