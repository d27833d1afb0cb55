/*
 * Builds the plain-text report shown after a lost master key is replaced. The caller records the
 * action results, supplies the new certificate through WithCertificate and then calls ToString.
 * The report gives the new key in Base64 unless redacted, the certificate thumbprint and the
 * totals. It then lists scrubbed and failed documents grouped by result type.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public class LostMasterKeyReport : AbstractMasterKeyReport
    {
        private readonly byte[] newMasterKey;
        private X509Certificate2? newCertificate;

        public LostMasterKeyReport(byte[] newMasterKey)
        {
            this.newMasterKey = newMasterKey ?? throw new ArgumentNullException(nameof(newMasterKey));
        }

        /// <summary>
        /// Returns the same instance so the call can be chained after construction; calling it
        /// again replaces the certificate.
        /// </summary>
        public LostMasterKeyReport WithCertificate(X509Certificate2 certificate)
        {
            this.newCertificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            return this;
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Passing true prints "(redacted)" in place of the key; the parameterless ToString passes
        /// false and so prints the key itself.
        /// </summary>
        public string ToString(bool redactMasterKey)
        {
            // Several lines below need the thumbprint, so the report cannot be built before
            // WithCertificate is called.
            if (newCertificate == null)
            {
                throw new Exception("Must call WithCertificate to provide the new certificate");
            }

            var sb = new StringBuilder();

            // With two results, one of Total 3 with 2 rotations and one of Total 1 with 1 error,
            // the lines read Processed 4, 2/4 scrubbed and 1/4 errors.
            sb.AppendH1("Lost Master Key report")
                .AppendLine($"New Master Key: {(redactMasterKey ? "(redacted)" : Convert.ToBase64String(newMasterKey))}")
                .AppendLine($"New CalvaDor certificate thumbprint: {newCertificate.Thumbprint}")
                .AppendLine($"Processed {TotalProcessed} documents.")
                .AppendLine($"{TotalRotations}/{TotalProcessed} documents were scrubbed")
                .AppendLine($"{TotalErrors}/{TotalProcessed} documents encountered errors");

            sb.AppendH2("Replaced Master Key")
                .AppendLine("Your Master Key has been reset, and all of your sensitive values scrubbed and replaced with a nonsense value. You will need to re-enter all of your sensitive values. See below for a detailed list.");

            sb.AppendH2("Replaced CalvaDor X.509 certificate")
                .AppendLine($"You will need to update all of your Tentacles to trust the new thumbprint: {newCertificate.Thumbprint}");

            // Result types with no rotations are left out of both the summary and the detailed
            // list.
            if (TotalRotations > 0)
            {
                sb.AppendH2("The following documents have been scrubbed.");

                foreach (var result in this.Results.Where(r => r.Rotations.Any()))
                {
                    sb.AppendLine($"{result.Type}: {result.Rotations.Count}/{result.Total}");
                }

                sb.AppendLine("You will need to re-enter the sensitive values for all of these documents before your deployments will work successfully again.");

                // This second pass prints each scrubbed document's description under its type
                // heading, after all the summary counts.
                foreach (var result in this.Results.Where(r => r.Rotations.Any()))
                {
                    sb.AppendH3(result.Type);

                    foreach (var report in result.Rotations)
                    {
                        sb.AppendLine(report.ToString());
                    }
                }
            }

            // Failed documents are grouped by result type, one line per error.
            if (TotalErrors > 0)
            {
                sb.AppendH2($"{TotalErrors}/{TotalProcessed} documents remain unscrubbed due to errors")
                    .AppendLine("We tried to scrub the secrets from these documents but were not able to due to an error.");

                foreach (var result in this.Results.Where(r => r.Errors.Any()))
                {
                    sb.AppendH3(result.Type);

                    foreach (var error in result.Errors)
                    {
                        sb.AppendLine(error.ToString());
                    }
                }
            }

            return sb.ToString();
        }
    }
}
