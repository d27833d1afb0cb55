/*
 * Holds the choices of a web-bindings wizard (the listen URIs, optional certificates for HTTPS
 * entries and a force-SSL flag) and turns them into command-line invocations. AddListenPrefix and
 * RemoveListenPrefix keep the certificate map and the CouldForceSsl notification in step with the
 * list. GenerateScript reads that shared state in a fixed order: certificate bindings, then
 * force-SSL, then the prefix list, then a service restart.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard.Views;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard
{
    public class WebBindingsWizardModel : ViewModel, IScriptableViewModel
    {
        readonly ObservableCollection<Uri> listenPrefixes = new ObservableCollection<Uri>();
        Uri selectedListenPrefix;
        bool forceSsl;
        /// <summary>
        /// Keyed by prefix; only entries whose prefix has the https scheme ever produce an
        /// ssl-certificate command.
        /// </summary>
        readonly IDictionary<Uri, CertificateReference> httpsCertificates = new Dictionary<Uri, CertificateReference>();

        public WebBindingsWizardModel()
        {
            InstanceName = ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.CalvaDor);
            Validator = CreateValidator();
        }

        public string InstanceName { get; set; }

        public Uri SelectedListenPrefix
        {
            get => selectedListenPrefix;
            set
            {
                if (Equals(value, selectedListenPrefix)) return;
                selectedListenPrefix = value;
                OnPropertyChanged();
                // HasSelectedListenPrefix is derived from this field, so its change has to be
                // raised here as well.
                OnPropertyChanged(nameof(HasSelectedListenPrefix));
            }
        }

        public bool HasSelectedListenPrefix => selectedListenPrefix != null;

        public ObservableCollection<Uri> ListenPrefixes => listenPrefixes;

        public bool CouldForceSsl => listenPrefixes.Any(lp => lp.Scheme == "https") && listenPrefixes.Any(lp => lp.Scheme == "http");

        public bool ForceSsl
        {
            get => forceSsl;
            set
            {
                if (value.Equals(forceSsl)) return;
                forceSsl = value;
                OnPropertyChanged();
            }
        }

        public void AddListenPrefix(Uri listenPrefix, CertificateReference selectedCertificate = null)
        {
            // Duplicates are ignored, so an existing prefix keeps its certificate and any
            // certificate passed with the duplicate is dropped.
            if (ListenPrefixes.Contains(listenPrefix))
            {
                return;
            }

            // Captured before the add so ForceSsl is switched on only when this add makes both
            // schemes present; later adds leave the user's choice alone.
            var couldForceSsl = CouldForceSsl;
            ListenPrefixes.Add(listenPrefix);

            if (selectedCertificate is not null)
            {
                httpsCertificates[listenPrefix] = selectedCertificate;
            }

            if (!couldForceSsl && CouldForceSsl)
            {
                ForceSsl = true;
            }

            OnPropertyChanged(nameof(CouldForceSsl));
        }

        public void RemoveListenPrefix(Uri listenPrefix)
        {
            if (listenPrefix == null)
            {
                return;
            }

            // ForceSsl is not reset here; GenerateScript ANDs it with CouldForceSsl, so a leftover
            // true has no effect.
            ListenPrefixes.Remove(listenPrefix);

            if (httpsCertificates.ContainsKey(listenPrefix))
            {
                httpsCertificates.Remove(listenPrefix);
            }

            OnPropertyChanged(nameof(CouldForceSsl));
        }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            var octopusExe = CommandLine.PathToCalvaDorExe();

            // An https prefix without a certificate gets no binding command; each binding is for
            // every IPv4 address on that prefix's port.
            foreach (var listenPrefix in listenPrefixes.Where(lp => lp.Scheme == "https" && httpsCertificates.ContainsKey(lp)))
            {
                var certificateReference = httpsCertificates[listenPrefix];
                yield return CliBuilder.ForTool(octopusExe, "ssl-certificate", InstanceName)
                    .Argument("ip-address", "0.0.0.0")
                    .Argument("port", listenPrefix.Port)
                    .Argument("thumbprint", certificateReference.Thumbprint)
                    .Argument("certificate-store", certificateReference.StoreName)
                    .Build();
            }

            yield return CliBuilder.ForTool(octopusExe, "configure", InstanceName)
                .Argument("webForceSSL", CouldForceSsl && ForceSsl)
                .Build();

            // Each Uri is written with its ToString form and the results are separated by commas.
            var prefixes = string.Join(",", listenPrefixes);
            yield return CliBuilder.ForTool(octopusExe, "configure", InstanceName)
                .Argument("webListenPrefixes", prefixes)
                .Build();

            yield return CliBuilder.RestartService(octopusExe, InstanceName).Build();
        }

        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            // The wizard produces no undo commands, so the sequence is empty.
            yield break;
        }

        IValidator CreateValidator()
        {
            var validator = new InlineValidator<WebBindingsWizardModel>();

            // This rule runs only when validation asks for the "Bindings" rule set.
            validator.RuleSet("Bindings",
                () => validator.RuleFor(m => m.ListenPrefixes)
                    .Must(m => m.Count > 0)
                    .WithMessage("Please add at least one HTTP server binding."));

            return validator;
        }
    }
}
