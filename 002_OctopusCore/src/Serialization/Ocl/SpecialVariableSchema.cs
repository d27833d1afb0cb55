/*
 * Describes which special variable keys hold references to other entities. Each entry pairs a key
 * with a display name, the tiny type used to convert its value, and whether the value is typed
 * String or CsvString. GetTinyTypesSchema is the fixed table of these entries, built as new
 * objects on every call.
 */
using System;
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using Octopus.TinyTypes;
using Octopus.Variables.Special;

namespace Octopus.Core.Serialization.Ocl
{
    public class SpecialVariableSchema
    {
        public SpecialVariableSchema(string specialVariableKey, string friendlyName, Type tinyType, SpecialVariableType variableType)
        {
            this.SpecialVariableKey = specialVariableKey;
            this.FriendlyName = friendlyName;
            this.TinyType = tinyType;
            this.VariableType = variableType;
        }

        /// <summary>
        /// The setters are public, so a caller may change entries in the list it receives without
        /// affecting later calls, which get fresh objects.
        /// </summary>
        public string SpecialVariableKey { get; set; }
        public string FriendlyName { get; set; }
        public Type TinyType { get; set; }
        public SpecialVariableType VariableType { get; set; }

        /// <summary>
        /// Returns ten entries. Five String keys cover accounts, the two package feed keys and the
        /// deploy-release project. Five CsvString keys cover the email and manual-step team lists
        /// and the ArgoCD pull-request environments. Both feed keys map to FeedIdOrName and both
        /// account keys to AccountIdOrName.
        /// </summary>
        public static List<SpecialVariableSchema> GetTinyTypesSchema()
        {
            return new List<SpecialVariableSchema>
            {
                new SpecialVariableSchema(SpecialVariables.Account.Id, "Account", typeof(AccountIdOrName), SpecialVariableType.String),
                new SpecialVariableSchema(SpecialVariables.Action.Package.FeedId, "Feed", typeof(FeedIdOrName), SpecialVariableType.String),
                new SpecialVariableSchema(SpecialVariables.Action.Package.NuGetFeedId, "Feed", typeof(FeedIdOrName), SpecialVariableType.String),
                new SpecialVariableSchema(SpecialVariables.Action.DeployRelease.ProjectId, "Project", typeof(ProjectIdOrName), SpecialVariableType.String),
                new SpecialVariableSchema(SpecialVariables.Action.Azure.AccountId, "Account", typeof(AccountIdOrName), SpecialVariableType.String),

                new SpecialVariableSchema(SpecialVariables.Action.Email.ToTeamIds, "Team", typeof(TeamIdOrName), SpecialVariableType.CsvString),
                new SpecialVariableSchema(SpecialVariables.Action.Email.CCTeamIds, "Team", typeof(TeamIdOrName), SpecialVariableType.CsvString),
                new SpecialVariableSchema(SpecialVariables.Action.Email.BccTeamIds, "Team", typeof(TeamIdOrName), SpecialVariableType.CsvString),
                new SpecialVariableSchema(SpecialVariables.Action.Manual.ResponsibleTeamIds, "Team", typeof(TeamIdOrName), SpecialVariableType.CsvString),

                new SpecialVariableSchema(SpecialVariables.Action.ArgoCD.PullRequest.Environments, "Environment", typeof(DeploymentEnvironmentIdOrName), SpecialVariableType.CsvString),
            };
        }
    }
}
