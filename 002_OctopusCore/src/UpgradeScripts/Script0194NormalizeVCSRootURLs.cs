/*
 * Strips a trailing ".git" from the VcsRoot value in stored package metadata. Execute streams only
 * the rows whose raw JSON looks like it has such a value. It passes each row's JSON through
 * NormalizeVcsRoot and writes the result back to the same row by Id. NormalizeVcsRoot edits a
 * dynamic object, so the document's other properties are kept when it is serialized again.
 */
using System;
using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.Serialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0194NormalizeVCSRootURLs : DbCommandExecutorUpgradeScript
    {
        readonly JsonSerializerSettings jsonSettings = JsonSerialization.GetUpgradeScriptSerializerSettings();

        /// <summary>
        /// The LIKE pattern is only a text prefilter on the serialized form "VcsRoot":"….git"; the
        /// parsed value is still checked before trimming.
        /// </summary>
        const string SelectPackageMetadataSql = "SELECT Id, JSON FROM [dbo].[PackageMetadata] WHERE JSON LIKE '%\"VcsRoot\":\"%.git\"%'";

        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            log.LogInformation("Normalizing package metadata vcs root URLs to remove .git extension");

            commandExecutor.ExecuteReader(SelectPackageMetadataSql,
                                          reader =>
                                          {
                                              var id = (string)reader[0];
                                              var json = (string)reader[1];

                                              // Each update runs inside the reader callback, one
                                              // row at a time, through the same executor that is
                                              // streaming the results.
                                              var updatedJson = NormalizeVcsRoot(jsonSettings, json, log);
                                              commandExecutor.UpdateJson("PackageMetadata", id, updatedJson);
                                          });
        }

        string NormalizeVcsRoot(JsonSerializerSettings jsonSettings, string json, IUpgradeLog log)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            dynamic jsonObject = JsonConvert.DeserializeObject(json, jsonSettings);

            if (jsonObject.OctopusPackageMetadata == null)
            {
                log.LogError("jsonObject.OctopusPackageMetadata was null, very unexpected");
                return null;
            }

            string vcsRootValue = (string)jsonObject.OctopusPackageMetadata.VcsRoot;

            if (string.IsNullOrEmpty(vcsRootValue))
            {
                return null;
            }

            // Only a trailing, case-sensitive ".git" is cut: "repo.git" becomes "repo", while
            // "repo.GIT" or "repo.git/" are left as they were.
            jsonObject.OctopusPackageMetadata.VcsRoot = vcsRootValue.EndsWith(".git") ? vcsRootValue.Substring(0, vcsRootValue.Length - ".git".Length) : vcsRootValue;

            return JsonConvert.SerializeObject(jsonObject, jsonSettings);
        }
    }
}
