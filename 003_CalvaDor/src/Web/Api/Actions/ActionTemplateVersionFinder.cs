using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;

namespace CalvaDor.Web.Api.Actions
{
    /// <summary>
    /// There are two ways that we store action templates:
    /// 1. Actual Action Template (= gitref103-1, version NULL)
    /// 2. Action Template Versions (= gitref103-1 version = 0, gitref103-1 version = 1 ...)
    /// You can ask for a particular version if you want
    /// </summary>
    public class ActionTemplateVersionFinder : IActionTemplateVersionFinder
    {
        readonly IQueryExecutor transaction;

        public ActionTemplateVersionFinder(IQueryExecutor transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// With no version, returns the current template as stored, or null if it does not exist.
        /// With a version, the current template is returned when its Version equals the request.
        /// Otherwise the matching stored version is looked up, and the result is null if there is
        /// none.
        /// </summary>
        public ActionTemplate Find(string id, int? version)
        {
            var actionTemplate = transaction.Load<ActionTemplate>(id);

            if (!version.HasValue)
            {
                return actionTemplate;
            }

            // actionTemplate could be
            // 1. null (doesn't exist)
            // 2. not null (and the version of an action template or action template version)
            if (actionTemplate != null && version.Value == actionTemplate.Version)
            {
                // 2. Got an action template with same version we asked for!
                return actionTemplate;
            }

            // Historic versions are keyed by the id of the latest template plus a version number.
            // For example, id with version 0 finds the oldest stored copy, while the current
            // template carries the highest number.
            var versionResults = transaction.Query<ActionTemplateVersion>()
                .Where("LatestActionTemplateId", UnarySqlOperand.Equal, id)
                .Where("Version", UnarySqlOperand.Equal, version.Value)
                .Stream()
                // This is a bit unfortunate, Nevermore dosen't store polymorhic lists very nicely, so we need to convert to ActionTemplate
                .Cast<ActionTemplate>();
            // SingleOrDefault throws if two stored rows share the same id and version, so that
            // pair is expected to be unique.
            return versionResults.SingleOrDefault();;
        }
    }
}
