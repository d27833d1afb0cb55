/*
 * Holds the export wizard's inputs, raising change notifications so bound views update, and turns
 * them into a single export command for the migrator tool. Its validator requires a directory and
 * a password, and the rollback script is empty.
 */
using System.Collections.Generic;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.ExportWizard
{
    public class ExportWizardModel : ViewModel, IScriptableViewModel
    {
        string directoryName;
        string password;
        bool includeTaskLogs;

        public ExportWizardModel()
        {
            // Starts with the application's default instance; a caller may overwrite InstanceName
            // afterwards.
            InstanceName = ApplicationInstanceRecord.GetDefaultInstance(Octopus.Shared.Configuration.ApplicationName.CalvaDor);
            Validator = CreateValidator();
        }

        public string InstanceName { get; set; }

        public string DirectoryName
        {
            get { return directoryName; }
            set
            {
                directoryName = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get { return password; }
            set
            {
                password = value;
                OnPropertyChanged();
            }
        }

        public bool IncludeTaskLogs
        {
            get { return includeTaskLogs; }
            set
            {
                includeTaskLogs = value;
                OnPropertyChanged();
            }
        }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            // As an iterator, this body runs only when the result is enumerated, so the tool path
            // is looked up then, not when GenerateScript is called.
            var exe = CommandLine.PathToOctopusMigratorExe();

            // ReSharper disable once StringLiteralTypo
            yield return CliBuilder.ForTool(exe, "export", InstanceName)
                .Argument("directory", DirectoryName)
                .Argument("password", Password)
                .Flag("include-tasklogs", IncludeTaskLogs)
                .Build();
        }

        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }

        static IValidator CreateValidator()
        {
            var validator = new InlineValidator<ExportWizardModel>();
            // Both rules sit in the "Options" rule set, so they apply only when that set is
            // validated.
            validator.RuleSet("Options", () =>
            {
                validator.RuleFor(m => m.DirectoryName).NotEmpty().WithMessage("Please specify a directory to export data to");
                validator.RuleFor(m => m.Password).NotEmpty().WithMessage("Please specify a password");
            });
            return validator;
        }
    }
}
