/*
 * Copies each row of the Certificate table into the Configuration table under the same Id, writing
 * the row's Name and Thumbprint columns into its JSON document. Execute streams the rows through a
 * reader, and for each row MoveToConfiguration runs its own insert on a new command from the same
 * factory while the reader is still open.
 */
using System;
using System.Data;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0073MoveCertificatesIntoConfiguration : DbCommandUpgradeScript
    {
        /// <summary>
        /// The same settings parse and re-serialize the JSON, so the stored document keeps one
        /// format.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = JsonSerialization.GetBasicWebResponseSerializerSettings(null);

        const string SelectCertificatesSql = @"SELECT Id, [Name], Thumbprint, JSON FROM [dbo].Certificate";
        const string InsertConfigurationSql = @"INSERT INTO [dbo].Configuration (Id, JSON) VALUES (@Id, @JSON)";

        public override void Execute(Func<IDbCommand> commandFactory, IUpgradeLog log)
        {
            using (var command = commandFactory())
            {
                command.CommandText = SelectCertificatesSql;

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        MoveToConfiguration(reader, commandFactory);
                    }
                }
            }
        }

        static void MoveToConfiguration(IDataRecord record, Func<IDbCommand> commandFactory)
        {
            var id = record.GetString(0);
            var name = record.GetString(1);
            var thumbprint = record.GetString(2);

            // Parsed as dynamic so Name and Thumbprint can be set whatever other fields the JSON
            // holds; an existing property of either name is overwritten by the column value.
            dynamic certificate = JsonConvert.DeserializeObject(record.GetString(3), JsonSettings)!;
            certificate.Name = name;
            certificate.Thumbprint = thumbprint;

            using (var command = commandFactory())
            {
                command.CommandText = InsertConfigurationSql;
                command.AddParameter("Id", id);
                // The cast turns the dynamic result into a string, because an extension method
                // such as AddParameter cannot be called with a dynamic argument.
                command.AddParameter("JSON", (string)JsonConvert.SerializeObject(certificate, JsonSettings));
                command.ExecuteNonQuery();
            }
        }
    }
}
