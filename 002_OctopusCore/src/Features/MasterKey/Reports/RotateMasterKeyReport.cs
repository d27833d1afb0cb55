/*
 * Builds the plain-text report shown after the master key is rotated. Once results are recorded,
 * ToString prints the new key in Base64 unless redacted, along with the processed, rotated and
 * error totals. It then lists rotated and failed documents grouped by result type. Unlike the
 * lost-key report it needs no certificate, so it can be rendered at any time.
 */
using System;
using System.Linq;
using System.Text;

namespace Octopus.Core.Features.MasterKey.Reports
{
    public class RotateMasterKeyReport : AbstractMasterKeyReport
    {
        private readonly byte[] newMasterKey;

        public RotateMasterKeyReport(byte[] newMasterKey)
        {
            this.newMasterKey = newMasterKey ?? throw new ArgumentNullException(nameof(newMasterKey));
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Passing true prints "(redacted)" in place of the key; the parameterless ToString passes
        /// false and prints the key itself.
        /// </summary>
        public string ToString(bool redactMasterKey)
        {
            var sb = new StringBuilder();

            sb.AppendH1("Rotate Master Key report")
                .AppendLine($"New Master Key: {(redactMasterKey ? "(redacted)" : Convert.ToBase64String(newMasterKey))}")
                .AppendLine($"Processed {TotalProcessed} documents.")
                .AppendLine($"{TotalRotations}/{TotalProcessed} documents were rotated")
                .AppendLine($"{TotalErrors}/{TotalProcessed} encountered errors");

            sb.AppendH2("Replaced Master Key")
                .AppendLine("Your Master Key has been replaced, and all of your sensitive values updated with new Master Key.");

            // Result types without rotations are skipped in both the count lines and the detailed
            // lists; a result of Total 5 with 2 rotations prints its type followed by ": 2/5".
            if (TotalRotations > 0)
            {
                sb.AppendH2($"{TotalRotations}/{TotalProcessed} documents were rotated");

                foreach (var result in this.Results.Where(r => r.Rotations.Any()))
                {
                    sb.AppendLine($"{result.Type}: {result.Rotations.Count}/{result.Total}");
                }

                foreach (var result in this.Results.Where(r => r.Rotations.Any()))
                {
                    sb.AppendH3(result.Type);

                    foreach (var report in result.Rotations)
                    {
                        sb.AppendLine(report.ToString());
                    }
                }
            }

            // Errors are listed per result type, each as the model description, a colon and the
            // message.
            if (TotalErrors > 0)
            {
                sb.AppendH2($"{TotalErrors}/{TotalProcessed} documents remain unchanged due to errors")
                    .AppendLine(
                        "We tried to re-encrypt the secrets from these documents but were not able to due to an error.");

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
