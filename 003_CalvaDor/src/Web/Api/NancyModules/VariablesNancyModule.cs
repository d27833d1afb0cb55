/*
 * Registers the space-scoped HTTP routes for variable sets: listing and reading sets, updating
 * one, and actions for variable names, evaluated previews and non-printable characters. Both read
 * routes attach the same pair of rules, one providing current scope values and one removing
 * inaccessible variables, so a set is filtered alike whether it is listed or loaded singly.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class VariablesNancyModule : OctopusNancyModule
    {
        public VariablesNancyModule() : base(RouteScoping.Space)
        {
            Get["/variables/all"] = () => ListAll<VariableSet, VariableSetResource>("Id")
                .WithDescription("Lists all the variable sets in the supplied Octopus Deploy Space.")
                .WithIdFilterRule()
                .WithRule(new CurrentScopeValuesWillBeProvidedRule())
                .WithRule(new InaccessibleVariablesWillBeRemovedRule());

            Get["/variables/{id}"] = () => this
                .Load<VariableSet, VariableSetResource>()
                .WithDescription("Gets a variable set by Id.")
                .WithRule(new CurrentScopeValuesWillBeProvidedRule())
                .WithRule(new InaccessibleVariablesWillBeRemovedRule());

            // Neither read rule is attached to the update, which goes straight to its custom
            // action.
            Put["/variables/{id}"] = () => CustomAction<VariableSetResource, VariableSetUpdateAction>()
                .WithDescription("Updates a variable set.");
            
            // The literal segments names and preview outrank the {id} capture in Nancy's matching,
            // so these GET paths are not treated as variable set IDs.
            Get["/variables/names"] = () => CustomAction<VariableSetResource, VariableNamesListAction>()
                .WithDescription("List the names of variables that can be used in deployment actions. If a project is specified, this will include variables in that project.  If a project environments filter is specified, project variables only scoped to the environment will be excluded. ");
            
            Get["/variables/preview"] = () => CustomAction<VariableSetResource, VariablePreviewListAction>()
                .WithDescription("List the evaluated variables for a deployment. ");
            
            // This CustomAction takes only the action type, with none of the resource type
            // parameters the other routes pass.
            Post["/variables/nonPrintableChars"] = () => CustomAction<CheckForNonPrintableCharsAction>()
                .WithDescription("Get list of non-printable variable characters.");
        }
    }
}
