/*
 * Defines a project, a named and optionally described set of steps and variables belonging to a
 * project group. Construction requires a name, sets the default group and starts with empty step
 * and variable lists. Duplicate deep-copies those lists into a new project, and
 * ContributeVariables exposes the id and name to deployments.
 */
using System.Collections.Generic;
using Octopus.Shared.Contracts;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Core.Model
{
    public class Project : IContributeVariables
    {
        public static string Any = "projects-*";

        public Project(string name)
            : this(name, description: null)
        {           
        }

        /// <summary>
        /// The JSON deserializer also uses this constructor; a null description is stored as an
        /// empty string.
        /// </summary>
        [JsonConstructor]
        public Project(string name, string description)
        {
            Guard.ArgumentNotNullOrEmpty(name, "name");

            Name = name;
            Description = description ?? string.Empty;

            ProjectGroupId = ProjectGroup.DefaultId;
            Steps = new List<Step>();
            Variables = new List<Variable>();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public string Slug { get; set; }

        public bool IsDisabled { get; set; } 

        [JsonIgnore]
        public bool IsActive => !IsDisabled;

        public IList<Step> Steps { get; private set; }

        public IList<Variable> Variables { get; private set; }

        public string ProjectGroupId { get; set; }

        public string LastReleaseVersion { get; set; }

        /// <summary>
        /// Carries over only the description, steps and variables, each step and variable through
        /// its own Duplicate; Id, Slug, IsDisabled and LastReleaseVersion are not copied, and
        /// ProjectGroupId goes back to the default group.
        /// </summary>
        public Project Duplicate(string name)
        {
            var result = new Project(name, Description);
            foreach (var step in Steps)
            {
                result.Steps.Add(step.Duplicate());
            }

            foreach (var variable in Variables)
            {
                result.Variables.Add(variable.Duplicate());
            }
            return result;
        }

        public void ContributeVariables(Octopus.Shared.Contracts.VariableDictionary variables)
        {
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Project.LegacyProjectId, Id);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Project.LegacyProjectName, Name);

            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Project.Id, Id);
            variables.Set(Octopus.Shared.Contracts.SpecialVariables.Project.Name, Name);
        }
    }
}
