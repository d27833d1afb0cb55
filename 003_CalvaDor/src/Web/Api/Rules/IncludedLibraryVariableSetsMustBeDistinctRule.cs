/*
 * Rejects a project save when copying its included library variable set ids into a
 * ReferenceCollection changes their count, setting a bad-request veto on the rule context after
 * the resource is mapped onto the project and before it is stored.
 */
namespace CalvaDor.Web.Api.Rules
{
    using System;
    using System.Linq;
    using Octopus.Core.Model.Projects;
    using Octopus.Core.Resources;
    using CalvaDor.Web.Infrastructure.Api;
    using Octopus.Shared.Util;

    public class IncludedLibraryVariableSetsMustBeDistinctRule : PersistenceRule<Project, ProjectResource>
    {
        public override string Description
        {
            get { return "Included library variable sets must be specified at most once."; }
        }

        /// <summary>
        /// Checks the already-mapped project, so it sees the ids as they would be stored.
        /// </summary>
        protected override void AfterMapBeforeStore(Project project, ProjectResource resource, ISpecialRuleContext context)
        {
            var originalLibrarySet = project.IncludedLibraryVariableSetIds;
            var newLibrarySet = new CalvaDor.MessageContracts.ReferenceCollection();
            newLibrarySet.AddRange(originalLibrarySet);

            // A count difference is reported as a repeated id; the veto goes on the context rather
            // than being thrown, and the project is left unchanged.
            if (newLibrarySet.Count != originalLibrarySet.Count)
            {
                context.VetoResponse =
                    ErrorResponse.BadRequest("Each included library variable set must be specified at most once.");
            }
        }
    }
}
