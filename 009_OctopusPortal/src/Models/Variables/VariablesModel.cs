/*
 * Builds the model behind a project's variables page. CreateFrom copies the project's variables
 * into view models and then calls Rebuild. Rebuild loads all environments from the document
 * session and sets the project model and three dropdown sources. The dropdowns are delegates over
 * lists loaded once in Rebuild, so the session is queried when Rebuild runs, not when the view
 * asks for the options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Octopus.Core.Model;
using Octopus.Portal.Application;
using Octopus.Portal.Models.Projects;
using Raven.Client;
using System.Web.Mvc;
using System.Globalization;

namespace Octopus.Portal.Models.Variables
{
    public class VariablesModel
    {
        public ProjectModel Project { get; set; }
        public IList<VariableViewModel> Variables { get; set; }
        /// <summary>
        /// Each call builds a fresh list of options from the environments and steps captured by
        /// Rebuild.
        /// </summary>
        public Func<IList<SelectListItem>> Environments { get; set; }
        public Func<IList<SelectListItemGroup>> Machines { get; set; }
        public Func<IList<SelectListItem>> Steps { get; set; }
    }
    
    public class VariablesModelBuilder
    {
        /// <summary>
        /// Document session, used only in Rebuild to query all environments.
        /// </summary>
        readonly IDocumentSession session;

        public VariablesModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public VariablesModel CreateFrom(Project project)
        {
            var model = new VariablesModel();
            model.Variables = project.Variables.Select(v =>
                new VariableViewModel
                {
                    Name = v.Name,
                    Id = v.Id,
                    Value = v.Value,
                    EnvironmentId = v.EnvironmentId,
                    MachineId = v.Machine != null ? v.Machine.MachineId : null,
                    StepId = v.StepId,
                }).ToList();
            return Rebuild(model, project);
        }

        /// <summary>
        /// Sets everything except Variables, so it also works on a model whose Variables were
        /// filled some other way.
        /// </summary>
        public VariablesModel Rebuild(VariablesModel model, Project project)
        {
            var environments = session.Query<DeploymentEnvironment>().ToList();
            var steps = project.Steps.ToList();
            model.Project = new ProjectModelBuilder().CreateFrom(project);

            model.Environments = () => environments.Select(e =>
                                    {
                                        return new SelectListItem
                                        {
                                            Text = e.Name,
                                            Value = e.Id,
                                        };
                                    }).ToList();

            // The machines of every environment are flattened into one list, and each is labelled
            // with its environment's name as the group.
            model.Machines = () => environments.SelectMany(e =>
                                    {
                                        return e.Machines.Select(m =>
                                            {
                                                return new SelectListItemGroup
                                                {
                                                    Text = m.Name,
                                                    Value = m.Id,
                                                    Group = e.Name,
                                                };
                                            });
                                    }).ToList();

            model.Steps = () => steps.Select((s, i) =>
                                    {
                                        return new SelectListItem
                                        {
                                            Text = (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + s.Description,
                                            Value = s.Id,
                                        };
                                    }).ToList();
            return model;
        }
    }

    public class VariableViewModel : VariablePostModel
    {
    }
 }
