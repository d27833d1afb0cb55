/*
 * Returns an action template by id, either a single version when the optional "version" query
 * parameter is supplied or every stored version otherwise. ExecuteRegistered opens one transaction
 * and hands it to FindSpecificVersion, which delegates the lookup to ActionTemplateVersionFinder
 * and answers not found on null, or to FindAllVersions, which merges archived
 * ActionTemplateVersion rows with the current template. Every result is mapped to read-only
 * ActionTemplateResource objects before the transaction is disposed.
 */
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ActionTemplateVersionGetResponder : CustomActionWithIdResponder<ActionTemplateVersionGetResponder>
    {
        static readonly OctopusJsonRegistration<ActionTemplateResource> resourceResponse = RegisterReturnedResponse<ActionTemplateResource>(HttpStatusCode.OK);
        static readonly OctopusJsonRegistration<ActionTemplateResource[]> resourceArrayResponse = RegisterReturnedResponse<ActionTemplateResource[]>(HttpStatusCode.OK);
        static readonly NotFoundRegistration notFoundResponse = RegisterNotFound();
        /// <summary>
        /// A missing parameter leaves this null, which selects the list-all path rather than an
        /// error.
        /// </summary>
        static readonly ParameterProperty<int?> versionParameter = RegisterParameter<int?>("version", "ERROR - NOT DEFINED");

        readonly IOctopusRelationalStore store;

        public ActionTemplateVersionGetResponder(IOctopusRelationalStore store)
        {
            this.store = store;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            var version = versionParameter.GetValue(this);
            // Both branches materialise their results (ToList, ToArray, SingleOrDefault) before
            // returning, so nothing reads from the transaction after this using block disposes it.
            using (var transaction = store.BeginTransaction())
            {
                if (version != null)
                {
                    return FindSpecificVersion(transaction, id, version);
                }

                return FindAllVersions(transaction, id);
            }
        }

        /// <summary>
        /// An unknown id with no archived versions returns an empty array with status OK, not a
        /// not-found response.
        /// </summary>
        IResponseProvider FindAllVersions(IRelationalTransaction transaction, string id)
        {
            // This is a bit unfortunate, Nevermore dosen't store polymorhic lists very nicely, so we need to convert to ActionTemplate
            var actionTemplatesFoundInVersion = transaction.Query<ActionTemplateVersion>()
                .Where("LatestActionTemplateId", UnarySqlOperand.Equal, id)
                .Stream().Cast<ActionTemplate>().ToList();

            // The set of all action templates should include the "Action Template" with the highest version number
            var actionTemplate = transaction.Load<ActionTemplate>(id);
            // Load yields null for a missing id, and this check keeps that null out of the list.
            if (actionTemplate != null)
            {
                actionTemplatesFoundInVersion.Add(actionTemplate);
            }

            // Sorting by Version puts the current template last; for example, archived versions 0
            // and 1 plus a current template at version 2 come out as 0, 1, 2.
            return resourceArrayResponse.ReturnOctopusJson(
                this,
                actionTemplatesFoundInVersion.OrderBy(at => at.Version)
                    .Select(atv => ResourceMapper.ConvertTo<ActionTemplateResource>(atv, ResourceMapperMode.ReadOnly))
                    .ToArray()
            );
        }

        /// <summary>
        /// Returns the current template when its Version equals the requested one, otherwise the
        /// matching archived version, and a not-found message naming both id and version when
        /// neither exists.
        /// </summary>
        IResponseProvider FindSpecificVersion(IRelationalTransaction transaction, string id, int? version)
        {
            var results = new ActionTemplateVersionFinder(transaction).Find(id, version);
            if (results != null)
            {
                return resourceResponse.ReturnOctopusJson(this, ResourceMapper.ConvertTo<ActionTemplateResource>(results, ResourceMapperMode.ReadOnly));
            }

            return notFoundResponse.Response($"Version'{version}' of '{id}' action template doesn't exist.");
        }
    }
}
