/*
 * Holds the target instance and guest login setting for the wizard, and turns them into the
 * command lines that apply that setting.
 */
using System.Collections.Generic;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.GuestWizard
{
    public class GuestWizardModel : ViewModel, IScriptableViewModel
    {
        public GuestWizardModel()
        {
            InstanceName = ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.CalvaDor);
            Validator = CreateValidator();
        }

        public string InstanceName { get; set; }

        public bool GuestLoginEnabled { get; set; }

        /// <summary>
        /// The sequence is lazy, so the exe path, InstanceName and GuestLoginEnabled are read only
        /// when it is enumerated. It stops the service, runs configure with guestloginenabled, and
        /// then starts the service again.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var octopusExe = CommandLine.PathToCalvaDorExe();

            yield return CliBuilder.StopService(octopusExe, InstanceName).Build();
            yield return CliBuilder.ForTool(octopusExe, "configure", InstanceName)
                .Argument("guestloginenabled", GuestLoginEnabled)
                .Build();
            yield return CliBuilder.StartService(octopusExe, InstanceName).Build();
        }

        /// <summary>
        /// Yields nothing, so there are no rollback commands.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }

        static IValidator CreateValidator()
        {
            var validator = new InlineValidator<GuestWizardModel>();
            return validator;
        }
    }
}
