/*
 * Validates a stored certificate. The name and each environment and tenant id must be well formed,
 * and the certificate data must be non-blank. A custom rule then decodes the base64 data to find
 * its format and, for PKCS12 only, checks whether the password opens it. The custom rule repeats
 * the blank check, so a missing file yields only the "must be supplied" failure rather than a
 * format error too.
 */
using System;
using FluentValidation;
using FluentValidation.Results;
using FluentValidation.Validators;
using Octopus.Core.Certificates;
using Octopus.Core.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Validation;

public class CertificateValidator : AbstractValidator<Model.Certificate>, IDocumentValidator<Model.Certificate>
    {
        public CertificateValidator()
        {
            RuleFor(cert => cert.Name)
                .MustBeAValidName();

            RuleForEach(p => p.EnvironmentIds)
                .MustBeAValidId<Model.Certificate, DeploymentEnvironmentId>();

            RuleForEach(p => p.TenantIds)
                .MustBeAValidId<Model.Certificate, TenantId>();

            RuleFor(cert => cert.CertificateData.Value)
                .Must(HaveAValue)
                .WithMessage("Certificate file must be supplied");
            RuleFor(cert => cert).Custom((cert, context) =>
            {
                if (!HaveAValue(cert, cert.CertificateData.Value))
                {
                    return;
                }
                CertificateFormat format;
                try
                {
                    // Invalid base64 makes Convert.FromBase64String throw; the bare catch turns
                    // that, or any DetermineFormat exception, into one "not supported" failure on
                    // Value.
                    format = CertificateParser.DetermineFormat(Convert.FromBase64String(cert.CertificateData.Value));
                }
                catch
                {
                    context.AddFailure(new ValidationFailure("Value", "Certificate data format is not supported"));
                    return;
                }

                if (format != CertificateFormat.Pkcs12)
                {
                    // All we're trying to check here is the password, and currently only PKCS12 files may have a password.
                    // So for any other format just ignore checking the password.
                    return;
                }

                try
                {
                    // Called only to see whether parsing throws; the result is discarded.
                    cert.ParseCertificateData();
                }
                catch (Exception e) when (e.Message.Contains("password"))
                {
                    // Exceptions whose message mentions "password" become a Password failure,
                    // worded "Missing" when no password value is set (null or empty) and
                    // "Incorrect" otherwise.
                    context.AddFailure(string.IsNullOrEmpty(cert.Password?.Value)
                        ? new ValidationFailure("Password", "Missing password (otherwise possible corrupt file)")
                        : new ValidationFailure("Password", "Incorrect password (otherwise possible corrupt file)"));
                }
                catch (Exception x)
                {
                    // Any other parse exception is reported under ParseCertificateData with its
                    // message appended.
                    context.AddFailure(new ValidationFailure("ParseCertificateData",
                        "Could not parse certificate data. Possible causes: 1) The certificate format is not supported. 2) The password is incorrect.  3) The file is corrupt.  Error: " +
                        x.Message));
                }
            });
        }

        /// <summary>
        /// The certificate argument is unused; the two-parameter shape fits the Must overload that
        /// receives both the object and the property value.
        /// </summary>
        static bool HaveAValue(Model.Certificate certificate, string data)
        {
            return !string.IsNullOrWhiteSpace(data);
        }
    }
