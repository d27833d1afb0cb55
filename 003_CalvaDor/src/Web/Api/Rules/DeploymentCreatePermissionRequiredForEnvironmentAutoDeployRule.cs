/*
 * After a lifecycle resource is mapped and before it is stored, walks every phase's automatic
 * deployment targets and collects the environments where the current principal lacks
 * DeploymentCreate. The submitted resource is read rather than the model, so the check reflects
 * what is being saved. If any environment fails, the save is aborted by throwing a security
 * exception that names every failing environment, instead of setting a veto response as the other
 * rules in this document do.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Rules
{
    public class DeploymentCreatePermissionRequiredForEnvironmentAutoDeployRule : PersistenceRule<Octopus.Core.Model.Lifecycles.Lifecycle, LifecycleResource>
    {
        /// <summary>
        /// This rule prevents users without permissions for the environment from configuring Lifecycles that cause
        /// automatic deployments to environments. A user who can't deploy to an environment will not be able to use
        /// a lifecycle that causes automatic deployments to that environment.
        /// </summary>
        public override string Description
        {
            get
            {
                return "The user must have the `" + Permission.DeploymentCreate + "` permission covering the environment that is being configured for automatic deployment.";
            }
        }


        public IRelationalTransaction Transaction { get; set; }

        protected override void AfterMapBeforeStore(Lifecycle model, LifecycleResource resource, ISpecialRuleContext context)
        {
            base.AfterMapBeforeStore(model, resource, context);

            var invalidEnvironments = new List<DeploymentEnvironment>();

            foreach (var phase in resource.Phases)
            {
                foreach (var environmentId in phase.AutomaticDeploymentTargets)
                {
                    // DeploymentCreate is checked against the wildcard project scope together with
                    // the target environment Id; authorized targets are skipped without touching
                    // the database.
                    if (OctopusPrincipal.Current.CheckAuthorizedFor(Permission.DeploymentCreate, new[] {"projects-*", environmentId}).IsAuthorized)
                        continue;

                    // Environments are loaded only when they fail, just to get their names for the
                    // message.
                    var environment = Transaction.Load<DeploymentEnvironment>(environmentId);
                    invalidEnvironments.Add(environment);
                }
            }

            // Checking after both loops lets one exception list all failing environments at once.
            if (invalidEnvironments.Any())
            {
                 // Names are joined into one readable list with "or", so two failing environments
                 // appear together in a single sentence.
                 throw new OctopusSecurityException("You do not have permission to configure automatic deployments to " +
                     invalidEnvironments.Select(e => e.Name).ReadableJoin("or") +
                     ". Please contact your Octopus administrator. " +
                     "Missing permission: " + Permission.DeploymentCreate + ".");
            }
        }
    }
}
