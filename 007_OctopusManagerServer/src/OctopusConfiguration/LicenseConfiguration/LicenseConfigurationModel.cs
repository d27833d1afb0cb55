/*
 * View model behind the license dialog. Each new key text goes through ValidateLicense, and the
 * results are copied into bindable flags, which the "License" rule set turns into validation
 * messages. CanApplyLicense combines key presence with validity and is announced again when either
 * the key or IsValid changes. GenerateScript produces a single license command carrying the key as
 * Base64 of its UTF-8 bytes, or nothing when the key is blank.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FluentValidation;
using Octopus.Manager.Server.Infrastructure;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration
{
    using Octopus.Shared;

    public class LicenseConfigurationModel : ViewModel, IScriptableViewModel
    {
        private string licenseKey;
        private bool isOldLicense;
        private bool isExpiredLicense;
        private bool isGarbageLicense;
        private string? licenseError;

        public LicenseConfigurationModel(string instanceName)
        {
            InstanceName = instanceName;
            // The field starts as null, and string.Empty differs from it, so the setter runs
            // RevalidateLicense; an empty key sets all flags false.
            LicenseKey = string.Empty;
            Validator = CreateValidator();
        }

        public string InstanceName { get; }

        public string LicenseKey
        {
            get => licenseKey;
            set
            {
                // Equal text is ignored, so setting the same key again does not revalidate or
                // notify.
                if (value == licenseKey) return;
                licenseKey = value;

                // The flags are refreshed before the notifications, so bound views and validation
                // read the new results.
                RevalidateLicense();

                OnPropertyChanged();
                OnPropertyChanged(nameof(HasLicenseKey));
                OnPropertyChanged(nameof(CanApplyLicense));
            }
        }

        public string LicenseKeyPlaceholder => LicenseConfigurationConstants.LicenseKeyPlaceHolder;

        public bool IsGarbageLicense
        {
            get => isGarbageLicense;
            set
            {
                if (value.Equals(isGarbageLicense)) return;
                isGarbageLicense = value;
                OnPropertyChanged();
            }
        }

        public bool IsOldLicense
        {
            get => isOldLicense;
            set
            {
                if (value.Equals(isOldLicense)) return;
                isOldLicense = value;
                OnPropertyChanged();
            }
        }

        public bool IsExpiredLicense
        {
            get => isExpiredLicense;
            set
            {
                if (value.Equals(isExpiredLicense)) return;
                isExpiredLicense = value;
                OnPropertyChanged();
            }
        }

        public bool HasLicenseKey => !string.IsNullOrWhiteSpace(LicenseKey);
        /// <summary>
        /// This is true only for a non-blank key that also passes the validator.
        /// </summary>
        public bool CanApplyLicense => HasLicenseKey && IsValid;

        public string? LicenseError
        {
            get => licenseError;
            set
            {
                if (value == licenseError) return;
                licenseError = value;
                OnPropertyChanged();

            }
        }

        public IEnumerable<CommandLineInvocation> GenerateScript()
        {
            if (!string.IsNullOrWhiteSpace(LicenseKey))
            {
                var pathToServerExe = CommandLine.PathToCalvaDorExe();
                yield return CliBuilder.ForTool(pathToServerExe, "license", InstanceName)
                    .Argument("licenseBase64", Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenseKey)))
                    .Build();
            }
        }

        public IEnumerable<CommandLineInvocation> GenerateRollbackScript()
        {
            yield break;
        }

        protected override void OnPropertyChanged(string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // CanApplyLicense depends on IsValid, so a change to IsValid is announced for
            // CanApplyLicense too.
            if (propertyName == nameof(IsValid))
                OnPropertyChanged(nameof(CanApplyLicense));
        }

        /// <summary>
        /// This copies each field of the result into its property; each setter notifies only when
        /// its value actually changes.
        /// </summary>
        private void RevalidateLicense()
        {
            var licenseValidationResult = LicenseConfigurationConstants.ValidateLicense(LicenseKey);
            IsGarbageLicense = licenseValidationResult.IsGarbageLicense;
            IsExpiredLicense = licenseValidationResult.IsExpiredLicense;
            IsOldLicense = licenseValidationResult.IsOldLicense;
            LicenseError = licenseValidationResult.LicenseError;
        }

        private IValidator CreateValidator()
        {
            var validator = new InlineValidator<LicenseConfigurationModel>();

            validator.RuleSet("License", () =>
            {
                // This runs while the rule set is being defined, so the flags match the current
                // key before the rules are registered.
                RevalidateLicense();

                // The rules apply only to a non-blank key, so an empty box shows no errors.
                validator.When(m => m.HasLicenseKey, () =>
                {
                    validator.RuleFor(m => m.IsOldLicense).Must(e => !e)
                        .WithMessage(LicenseConfigurationConstants.OldLicenseValidationMessage);
                    validator.RuleFor(m => m.IsExpiredLicense).Must(e => !e)
                        .WithMessage(LicenseConfigurationConstants.ExpiredLicenseValidationMessage);
                    // The message is built when the rule fails, so it includes the LicenseError
                    // current at that moment.
                    validator.RuleFor(m => m.IsGarbageLicense).Must(e => !e).WithMessage(m => LicenseConfigurationConstants.GarbageLicenseValidationMessage + " Error: " + m.LicenseError);
                });
            });

            return validator;
        }
    }
}
